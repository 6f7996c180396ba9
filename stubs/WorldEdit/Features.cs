// Stand-in for the host mod's beta hooks (City Builder's World Edit assembly): the mod's version
// and feature catalog, read from features.json beside this assembly, the event by which the mod
// reports a use, and the fields that receive the plug-in's overlay rect. Not the mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace ValheimAnno
{
    public static class Features
    {
        public class Info { public string id, area, title_en, desc_en, kind, changed; }
        public class Catalog { public string version; public List<Info> features = new List<Info>(); }

        public static readonly Catalog All = JsonSerializer.Deserialize<Catalog>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Features).Assembly.Location), "features.json")),
            new JsonSerializerOptions { IncludeFields = true });
        public static readonly string Version = All.version;

        public static event Action<string> Used;
        public static Rect OverlayRect;
        public static int OverlayFrame;

        // The mod reports one use of the feature.
        public static void Use(string id) { Used?.Invoke(id); }
    }
}
