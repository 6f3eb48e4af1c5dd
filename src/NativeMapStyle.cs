/*
 * Turns a shared JSON map style into the document a native map renders, editing sources and layers
 * with Json.NET. Compose splits regional sources and their layers into one copy per package area.
 * Coverage adds a GeoJSON coverage source and layers from an asset, placed beneath the labels.
 * Build validates the style, applies the night and label options, adds the riding, route and
 * selection layers, and finally passes the parsed object to Routes. Routes needs the riding source
 * and the hub-onroad and hub-offroad layers that Build creates, and its coverage step runs only
 * when the coverage source is already present.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zalmevel.CentralHub {
    /// <summary>The canonical map composition shared with the browser.</summary>
    public static class HubMasterCartography {
        public const string StyleUrl =
            "https://maps.zalmevel.example/osm/assets/zalmevel-outdoors-routes-20261106/outdoors-style-v3.json?v=detail-20261115-opacity30";
        public const string AreasUrl =
            "https://maps.zalmevel.example/osm/assets/zalmevel-outdoors-wisconsin-v7-20261108/areas.json";

        /// <summary>Expand one canonical source into every regional package. A regional source fans out to
        /// one source and one layer per package area; the other sources and layers are copied once.</summary>
        public static string Compose(string document, string areaDocument) {
            var style = JObject.Parse(document);
            var areas = JObject.Parse(areaDocument);
            var sources = new JObject();
            var layers = new JArray();
            // Only sources with exactly these names are split per area, and any layer whose source
            // is one of them is split to match.
            string[] regional = { "elevation", "contours", "elevation-wash", "vegetation" };

            foreach (var source in ((JObject)style["sources"]).Properties()) {
                // A single null entry stands for no area, so the inner loop runs once and the key
                // keeps the plain name; with areas north and south, contours becomes
                // contours-north and contours-south.
                var ids = regional.Contains(source.Name) ? areas.Properties().Select(x => x.Name) : new[] { (string)null };
                foreach (var area in ids) {
                    var key = source.Name + (area == null ? "" : "-" + area);
                    // Each area gets its own clone, so overrides on one copy do not reach the
                    // others or the parsed input.
                    var value = (JObject)source.Value.DeepClone();
                    if (area != null) {
                        var package = areas[area];
                        var overrides = package["sourceOverrides"]?[source.Name] as JObject;
                        // Override fields replace whole top-level fields of the copy rather than
                        // merging into them.
                        if (overrides != null) foreach (var field in overrides.Properties()) value[field.Name] = field.Value.DeepClone();
                        // Per-source bounds take precedence over the package's general bounds, and
                        // because bounds are written after the overrides, an override cannot set
                        // them.
                        value["bounds"] = (package["sourceBounds"]?[source.Name] ?? package["bounds"]).DeepClone();
                    }
                    sources[key] = value;
                }
            }
            // Layers keep their input order; each regional layer is replaced in place by one copy
            // per area, in the order of the area document.
            foreach (JObject layer in (JArray)style["layers"]) {
                var sourceKey = (string)layer["source"];
                var ids = regional.Contains(sourceKey) ? areas.Properties().Select(x => x.Name) : new[] { (string)null };
                foreach (var area in ids) {
                    var value = (JObject)layer.DeepClone();
                    // The area suffix keeps ids unique, so a layer hillshade on area north becomes
                    // hillshade-north.
                    value["id"] = (string)layer["id"] + (area == null ? "" : "-" + area);
                    if (area != null) {
                        value["source"] = sourceKey + "-" + area;
                        // Only the wisconsin copy of a contour line layer starts at zoom 10; other
                        // areas keep the layer's own minzoom.
                        if (sourceKey == "contours" && area == "wisconsin" && (string)value["type"] == "line") value["minzoom"] = 10;
                    }
                    // This runs for every hillshade layer, regional or not, and replaces any
                    // exaggeration given in the input.
                    if ((string)value["type"] == "hillshade") value["paint"]["hillshade-exaggeration"] = 0.58;
                    layers.Add(value);
                }
            }

            // Regional sources now exist only under their suffixed keys, so each regional layer
            // resolves only because its source was rewired above.
            style["sources"] = sources;
            style["layers"] = layers;
            // Build checks that the name starts with "ZALMEVEL Outdoors" before applying the night
            // palette, so changing this prefix turns that palette off.
            style["name"] = "ZALMEVEL Outdoors / Hybrid";
            return style.ToString(Formatting.None);
        }

        /// <summary>Add the coverage feature collection as a source and insert the coverage layers before the first symbol layer.</summary>
        public static string Coverage(string document, string coverage) {
            var style = JObject.Parse(document);
            var area = JObject.Parse(coverage);
            // Anything other than a FeatureCollection leaves the style untouched, and the caller's
            // original string is returned.
            if ((string)area["type"] != "FeatureCollection") return document;
            style["sources"]["hub-coverage"] = new JObject {
                ["type"] = "geojson", ["data"] = area, ["tolerance"] = 0.8
            };
            var layers = (JArray)style["layers"];
            // Counts the layers before the first symbol layer so that coverage draws under all
            // labels; for background, fill, symbol the index is 2, and with no symbol layer
            // coverage goes last.
            var insert = layers.TakeWhile(x => (string)x["type"] != "symbol").Count();
            // The asset is loaded from Unity Resources on every call and must hold a JSON array of
            // layer objects; the source of each layer is replaced.
            foreach (var layer in JArray.Parse(Resources.Load<TextAsset>("MapStyle/master-coverage").text).Cast<JObject>()) {
                layer["source"] = "hub-coverage";
                // Incrementing the index keeps the asset's layers in their original order.
                layers.Insert(insert++, layer.DeepClone());
            }
            return style.ToString(Formatting.None);
        }

        /// <summary>Show the shared production vector roads and trails over the map's local route sources.</summary>
        public static void Routes(JObject style, bool roads, bool trails, string revision) {
            // Edits the style in place; it casts sources["hub-riding"], which Build creates before
            // calling.
            var sources = (JObject)style["sources"];
            var layers = (JArray)style["layers"];
            ((JObject)sources["hub-riding"])["tiles"] = new JArray("https://maps.zalmevel.example/tiles/riding/{z}/{x}/{y}.pbf?r=" + Uri.EscapeDataString(revision ?? "live") + "&overview=2");
            sources["hub-published"] = new JObject {
                ["type"] = "vector",
                ["tiles"] = new JArray("https://maps.zalmevel.example/tiles/released/{z}/{x}/{y}.pbf?r=" + Uri.EscapeDataString(revision ?? "live") + "&overview=2"),
                ["maxzoom"] = 14,
                ["volatile"] = true
            };
            var master = JObject.Parse(Resources.Load<TextAsset>("MapStyle/master-hybrid").text);
            // The matches are copied to an array first because the loop inserts into layers while
            // it walks them.
            foreach (var vector in layers.OfType<JObject>().Where(l => new[] { "hub-onroad", "hub-offroad" }.Contains((string)l["id"])).ToArray()) {
                var offroad = (string)vector["id"] == "hub-offroad";
                var paint = (JObject)vector["paint"];
                paint["line-opacity"] = JArray.Parse("[\"interpolate\",[\"linear\"],[\"zoom\"],5,0.65,8,0.9,9.5,0.95,13,1]");
                paint["line-width"] = JArray.Parse(offroad
                    ? "[\"interpolate\",[\"linear\"],[\"zoom\"],5,1.7,8,2.3,11,3.5,14,4.8,18,7]"
                    : "[\"interpolate\",[\"linear\"],[\"zoom\"],5,0.4,8,0.7,11,1.7,14,3.2,18,5]");
                if (offroad) paint["line-color"] = "#ffff00";
                var filter = (JArray)vector["filter"];
                // Index 2 of the offroad filter is the route-kind comparison Build places after
                // all and the geometry test; the new test also accepts two type codes.
                if (offroad) filter[2] = JArray.Parse("[\"any\",[\"==\",[\"get\",\"route_kind\"],\"offroad\"],[\"in\",[\"get\",\"type_code\"],[\"literal\",[\"0x0a\",\"0x07\"]]]]");
                // Each phrase appends a clause to the all filter that drops any feature whose
                // uppercased name contains it, so matching ignores case and a missing name never
                // matches.
                foreach (var exclusion in new[] { "NO ATV", "NO UTV", "NOT ATV", "NON-MOTORIZED", "NON MOTORIZED",
                        "HIKING ONLY", "SNOWMOBILE ONLY", "MOTORCYCLE ONLY", "CYCLE ONLY", "MCCCT" })
                    filter.Add(new JArray("!", new JArray("in", exclusion, new JArray("upcase", new JArray("coalesce", new JArray("get", "name"), "")))));
                var casing = (JObject)vector.DeepClone();
                casing["id"] = (string)vector["id"] + "-casing";
                casing["paint"]["line-color"] = offroad ? "#ff3038" : "#51472c";
                casing["paint"]["line-opacity"] = offroad ? 0.95 : 0.55;
                var widths = (JArray)casing["paint"]["line-width"];
                // Width stops alternate zoom and width after three leading expression items, so
                // the even indexes from 4 are widths: the offroad 1.7 at zoom 5 becomes 3.3.
                for (var i = 4; i < widths.Count; i += 2) widths[i] = (double)widths[i] + (offroad ? 1.6 : 0.4);
                // Inserting at the vector's own index places the casing directly beneath it in
                // draw order.
                layers.Insert(layers.IndexOf(vector), casing);

                var onlineVector = (JObject)vector.DeepClone();
                onlineVector["id"] = (string)vector["id"] + "-released";
                onlineVector["source"] = "hub-published";
                ((JArray)onlineVector["filter"]).Add(JArray.Parse("[\"==\",[\"get\",\"display_role\"],\"route\"]"));
                var onlineCasing = (JObject)casing.DeepClone();
                onlineCasing["id"] = (string)casing["id"] + "-released";
                onlineCasing["source"] = "hub-published";
                // The released casing copies the released vector's filter, including the
                // display_role clause.
                onlineCasing["filter"] = onlineVector["filter"].DeepClone();
                // All four variants now take their paint from the asset, replacing the colour,
                // width and opacity values set above; the ids, sources and filters set above
                // remain.
                vector["paint"] = master["imported"]["paint"].DeepClone();
                casing["paint"] = master["imported-casing"]["paint"].DeepClone();
                onlineVector["paint"] = master["published-imported"]["paint"].DeepClone();
                onlineCasing["paint"] = master["published-imported-casing"]["paint"].DeepClone();

                // The resulting draw order is casing, vector, released casing, released vector,
                // followed by the two local overlays for offroad.
                var index = layers.IndexOf(vector) + 1;
                layers.Insert(index++, onlineCasing);
                layers.Insert(index++, onlineVector);
                if (offroad) {
                    // Adds one overlay per source, each limited to the vector filter plus a fixed
                    // classification scheme and one type code, and shown only when trails is on.
                    foreach (var local in new[] { ("hub-riding", "hub-offroad-local"), ("hub-published", "hub-offroad-local-released") }) {
                        var overlay = (JObject)master["imported-vv-local"].DeepClone();
                        overlay["id"] = local.Item2;
                        overlay["source"] = local.Item1;
                        overlay["layout"] = new JObject { ["visibility"] = trails ? "visible" : "none" };
                        overlay["filter"] = new JArray("all", vector["filter"].DeepClone(),
                            JArray.Parse("[\"==\",[\"get\",\"classification_scheme\"],\"vvmapping-garmin-2025\"]"),
                            JArray.Parse("[\"==\",[\"get\",\"type_code\"],\"0x07\"]"));
                        layers.Insert(index++, overlay);
                    }
                }
            }
            if (sources["hub-coverage"] != null) {
                foreach (JObject layer in layers.OfType<JObject>().ToArray()) {
                    var id = (string)layer["id"];
                    if (id.StartsWith("riding-")) {
                        // Layers whose id contains trail-coverage follow the trails flag; other
                        // riding- layers follow roads and get a filter that excludes kind trail,
                        // which replaces their old filter.
                        layer["layout"] = new JObject { ["visibility"] = (id.Contains("trail-coverage") ? trails : roads) ? "visible" : "none" };
                        if (!id.Contains("trail-coverage")) layer["filter"] = JArray.Parse("[\"!=\",[\"get\",\"kind\"],\"trail\"]");
                    }
                    if (id.StartsWith("hub-onroad") || id.StartsWith("hub-offroad")) {
                        // The prefix also matches the casings, released copies and local overlays,
                        // so every route layer starts at zoom 8.5.
                        layer["minzoom"] = 8.5;
                        if (id.StartsWith("hub-offroad")) {
                            // Each offroad-prefixed layer gets a regional- copy for zooms 6.5 to
                            // 8.5, inserted beneath it; because the loop walks a snapshot, the
                            // copies are not cloned again.
                            var regional = (JObject)layer.DeepClone();
                            regional["id"] = "regional-" + id; regional["minzoom"] = 6.5; regional["maxzoom"] = 8.5;
                            layers.Insert(layers.IndexOf(layer), regional);
                        }
                    }
                }
            }
        }

    }

    /// <summary>Build the native map style from the same master document as the website.</summary>
    public static class HubNativeMapStyle {
        public const string Origin = "https://maps.zalmevel.example";
        public const string EmptySelection = "{\"type\":\"FeatureCollection\",\"features\":[]}";

        public static string Build(
            string document, bool night, bool roads, bool trails, bool labels, string revision) {
            var style = JObject.Parse(document);
            // Only style-spec version 8 documents with a sources object and a layers array are
            // accepted; anything else throws FormatException.
            if (((int?)style["version"]) != 8 ||
                !(style["sources"] is JObject sources) || !(style["layers"] is JArray layers))
                throw new FormatException("The master map style is unavailable.");

            foreach (var entry in sources.Properties()) {
                var source = (JObject)entry.Value;
                if ((string)source["type"] == "vector") {
                    // Only vector sources whose url ends with this path are repointed; the match
                    // is ordinal, and a missing url counts as empty.
                    if (((string)source["url"] ?? "").EndsWith("/osm/wisconsin.json",
                        StringComparison.Ordinal))
                        source["url"] = "https://maps.zalmevel.example/osm/usa.json";
                }
                source["volatile"] = true;
            }
            style["glyphs"] = "https://maps.zalmevel.example/osm/assets/fonts/{fontstack}/{range}.pbf";

            foreach (var layer in layers.OfType<JObject>()) {
                if (night) {
                    // Night paint from the layer metadata replaces the whole paint object, not
                    // single properties.
                    if (layer["metadata"]?["zalmevel:night-paint"] is JObject nightPaint)
                        layer["paint"] = nightPaint.DeepClone();
                }

                // Type-based night colours apply after the metadata paint, so they win where both
                // set a property; coverage layers are skipped, and the name prefix is the one
                // Compose writes.
                if (night && (string)layer["source"] != "hub-coverage" && ((string)style["name"] ?? "").StartsWith("ZALMEVEL Outdoors", StringComparison.Ordinal)) {
                    if (!(layer["paint"] is JObject)) layer["paint"] = new JObject();
                    var paint = (JObject)layer["paint"];
                    var type = (string)layer["type"];
                    var id = (string)layer["id"];
                    if (type == "background") paint["background-color"] = "#202d2a";
                    if (type == "fill") paint["fill-color"] = id.Contains("water") ? "#294d58" : "#2b3d32";
                    if (type == "raster") {
                        paint["raster-brightness-max"] = id.Contains("usgs-detail-contours") ? 0.90 : 0.38;
                        paint["raster-saturation"] = -0.35;
                    }
                    if (type == "symbol") { paint["text-color"] = "#e8eddf"; paint["text-halo-color"] = "#24332e"; }
                    // Line opacity drops to 0.65 except on layers whose id mentions contour.
                    if (type == "line" && !id.Contains("contour"))
                        paint["line-opacity"] = 0.65;
                }

                // Hides every symbol layer, creating a layout object when a layer has none.
                if (!labels && (string)layer["type"] == "symbol") {
                    if (!(layer["layout"] is JObject)) layer["layout"] = new JObject();
                    layer["layout"]["visibility"] = "none";
                }
            }

            // Overwrites any hub-riding source from the master style; Routes later replaces its
            // tiles.
            sources["hub-riding"] = new JObject {
                ["type"] = "vector",
                ["tiles"] = new JArray(Origin + "/api/mobile/map/tiles/rides/{z}/{x}/{y}.pbf?r=" + Uri.EscapeDataString(revision ?? "live")),
                ["minzoom"] = 0, ["maxzoom"] = 14,
                ["volatile"] = true,
                ["attribution"] = "ZALMEVEL · VVMapping & published routes"
            };
            // The selection source starts as an empty collection, so the selection layers draw
            // nothing until its data changes.
            sources["hub-selection"] = JObject.Parse(
                "{\"type\":\"geojson\",\"data\":" + EmptySelection + "}");

            // Coverage layers already sit before the first symbol, so the layers inserted here go
            // after them and still below the labels.
            var insertAt = layers.TakeWhile(x => (string)x["type"] != "symbol").Count();
            // Route kind uses the route_kind property when present and otherwise maps type_code to
            // offroad, onroad or unknown; neither layer shows unknown.
            var routeKind = JArray.Parse(
                "[\"coalesce\",[\"get\",\"route_kind\"],[\"match\",[\"get\",\"type_code\"]," +
                "\"0x0a\",\"offroad\",[\"0x03\",\"0x05\",\"0x08\",\"0x09\",\"0x0b\",\"0x0f\"],\"onroad\",\"unknown\"]]");
            // Onroad is inserted before offroad, so offroad draws above it.
            foreach (var route in new[] { ("onroad", roads, "#dd65a2"), ("offroad", trails, "#f5d328") }) {
                JObject layer = new JObject {
                    ["id"] = "hub-" + route.Item1, ["type"] = "line", ["source"] = "hub-riding",
                    ["source-layer"] = "garmin",
                    ["filter"] = new JArray("all", new JArray("==", new JArray("geometry-type"), "LineString"),
                        new JArray("==", routeKind.DeepClone(), route.Item1)),
                    ["layout"] = new JObject {
                        ["visibility"] = route.Item2 ? "visible" : "none",
                        ["line-cap"] = "round", ["line-join"] = "round" },
                    ["paint"] = new JObject {
                        ["line-color"] = route.Item3, ["line-opacity"] = 0.92,
                        ["line-width"] = JArray.Parse(route.Item1 == "onroad"
                            ? "[\"interpolate\",[\"linear\"],[\"zoom\"],5,0.5,11,2.5,15,5]"
                            : "[\"interpolate\",[\"linear\"],[\"zoom\"],5,1.6,11,3.5,15,6]") }
                };
                layers.Insert(insertAt++, layer);
            }

            // The halo is inserted before the selected line, so it draws underneath as a wider
            // pale border.
            layers.Insert(insertAt++, JObject.Parse(
                "{\"id\":\"hub-selected-line-halo\",\"type\":\"line\",\"source\":\"hub-selection\"," +
                "\"paint\":{\"line-color\":\"#fff8db\",\"line-width\":10}}"));
            layers.Insert(insertAt++, JObject.Parse(
                "{\"id\":\"hub-selected-line\",\"type\":\"line\",\"source\":\"hub-selection\"," +
                "\"paint\":{\"line-color\":\"#9f411e\",\"line-width\":5}}"));
            // The point layer goes last, above both selection lines; insertAt is not advanced
            // because nothing follows.
            layers.Insert(insertAt, JObject.Parse(
                "{\"id\":\"hub-selected-point\",\"type\":\"circle\",\"source\":\"hub-selection\"," +
                "\"filter\":[\"==\",[\"geometry-type\"],\"Point\"],\"paint\":{\"circle-color\":\"#9f411e\"," +
                "\"circle-radius\":7,\"circle-stroke-color\":\"#fff8db\",\"circle-stroke-width\":3}}"));
            // Must run after hub-riding, hub-onroad and hub-offroad exist, since Routes casts them
            // and derives casings, released copies and overlays from them.
            HubMasterCartography.Routes(style, roads, trails, revision);
            return style.ToString(Formatting.None);
        }
    }
}
