/*
 * Defines the JSON shapes of the version manifest, the version and loader profile documents,
 * libraries with their platform rules, and the asset index. Explicit property names keep the
 * mapping independent of the serializer's naming policy. Strings and collections default to empty
 * values, so an absent field reads as empty rather than null. Optional nested objects stay
 * nullable, and the installer checks them before use.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraveNor;

public sealed class MojangVersionManifest {
  [JsonPropertyName("versions")] public List<MojangManifestVersion> Versions { get; set; } = new();
}

public sealed class MojangManifestVersion {
  [JsonPropertyName("id")] public string Id { get; set; } = "";
  [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class MinecraftVersionJson {
  [JsonPropertyName("id")] public string Id { get; set; } = "";
  [JsonPropertyName("mainClass")] public string MainClass { get; set; } = "";
  [JsonPropertyName("assets")] public string Assets { get; set; } = "";
  /// <summary>
  /// When this is absent, asset installation is skipped entirely.
  /// </summary>
  [JsonPropertyName("assetIndex")] public MinecraftDownload? AssetIndex { get; set; }
  [JsonPropertyName("downloads")] public MinecraftDownloads Downloads { get; set; } = new();
  [JsonPropertyName("libraries")] public List<MinecraftLibrary> Libraries { get; set; } = new();
  [JsonPropertyName("arguments")] public MinecraftArguments? Arguments { get; set; }
}

public sealed class MinecraftDownloads {
  [JsonPropertyName("client")] public MinecraftDownload? Client { get; set; }
}

/// <summary>
/// One shape serves the client jar, the asset index, library artifacts and classifier jars. Path is
/// read only for artifacts and classifiers, and Size stays 0 when absent.
/// </summary>
public sealed class MinecraftDownload {
  [JsonPropertyName("url")] public string Url { get; set; } = "";
  [JsonPropertyName("sha1")] public string Sha1 { get; set; } = "";
  [JsonPropertyName("size")] public long Size { get; set; }
  [JsonPropertyName("path")] public string Path { get; set; } = "";
}

/// <summary>
/// Top-level Url, Sha1 and Size are used for libraries that have no downloads block; the Maven
/// coordinate in Name then supplies the path.
/// </summary>
public sealed class MinecraftLibrary {
  [JsonPropertyName("name")] public string Name { get; set; } = "";
  [JsonPropertyName("url")] public string Url { get; set; } = "";
  [JsonPropertyName("sha1")] public string Sha1 { get; set; } = "";
  [JsonPropertyName("size")] public long Size { get; set; }
  [JsonPropertyName("downloads")] public MinecraftLibraryDownloads? Downloads { get; set; }
  /// <summary>
  /// Maps an OS name to a classifier key, which may contain the ${arch} placeholder.
  /// </summary>
  [JsonPropertyName("natives")] public Dictionary<string, string>? Natives { get; set; }
  [JsonPropertyName("rules")] public List<MinecraftRule>? Rules { get; set; }
}

public sealed class MinecraftLibraryDownloads {
  [JsonPropertyName("artifact")] public MinecraftDownload? Artifact { get; set; }
  [JsonPropertyName("classifiers")] public Dictionary<string, MinecraftDownload>? Classifiers { get; set; }
}

public sealed class MinecraftRule {
  [JsonPropertyName("action")] public string Action { get; set; } = "";
  [JsonPropertyName("os")] public MinecraftRuleOs? Os { get; set; }
}

public sealed class MinecraftRuleOs {
  /// <summary>
  /// A null name makes the rule apply on every OS.
  /// </summary>
  [JsonPropertyName("name")] public string? Name { get; set; }
}

public sealed class MinecraftArguments {
  /// <summary>
  /// Kept as raw elements, so entries of mixed shape parse without a fixed type.
  /// </summary>
  [JsonPropertyName("game")] public List<JsonElement> Game { get; set; } = new();
  [JsonPropertyName("jvm")] public List<JsonElement> Jvm { get; set; } = new();
}

public sealed class AssetIndexJson {
  /// <summary>
  /// Keys are asset names; the installer reads only the values' hash and size.
  /// </summary>
  [JsonPropertyName("objects")] public Dictionary<string, AssetObject> Objects { get; set; } = new();
}

public sealed class AssetObject {
  [JsonPropertyName("hash")] public string Hash { get; set; } = "";
  [JsonPropertyName("size")] public long Size { get; set; }
}
