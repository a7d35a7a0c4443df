/*
 * Holds update details; Newtonsoft serializes only the first four properties, and the JsonIgnore
 * ones never appear in JSON.
 */
using System;
using Newtonsoft.Json;

namespace BelbeZa.Haushaltsplan.Services;

public sealed class UpdateInfo
{
    public string? Version { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public string? ReleaseNotes { get; set; }
    [JsonIgnore] public DateTime? ReleaseDate { get; set; }
    [JsonIgnore] public bool Available { get; set; }
    [JsonIgnore] public string? Message { get; set; }
}
