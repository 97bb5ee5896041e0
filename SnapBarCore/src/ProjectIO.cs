/*
 * Reads and writes a project made of a base PNG and a list of annotations. Save turns each
 * Annotation into an AnnotationDto and moves each image annotation's PNG out of the JSON into a
 * blob list. It then writes a 16-byte header, the manifest JSON and the blobs back to back. Load
 * checks the magic to pick the binary layout, or otherwise parses the whole input as legacy JSON.
 * Either way each DTO goes through ToAnnotation, and those that return null are dropped. Both
 * directions share one JsonSerializerOptions with the PointD and RectD array converters, so points
 * and rects are encoded the same way in both formats.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SnapBar.Core;

namespace SnapBar.Core;

/// <summary>
/// "SNPJ" v2 container: magic(4) + version(4, uint32 LE) + manifest JSON length(8, uint64 LE)
/// + manifest + concatenated blobs (base image PNG, then each image-stamp PNG). v1 legacy: plain JSON.
/// </summary>
public static class ProjectIO
{
    public const string FileExtension = "snapproj";
    /// <summary>
    /// Load compares the first four bytes of the input with these, and Save copies them into the
    /// start of the header.
    /// </summary>
    private static readonly byte[] Magic = "SNPJ"u8.ToArray();

    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Optional properties that are null (stamp, imageFrame, imageBlob, imagePNG and the
        // nullable flags) are left out of the written JSON instead of being written as null.
        var o = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        o.Converters.Add(new PointDConverter());
        o.Converters.Add(new RectDConverter());
        return o;
    }

    private sealed class Manifest
    {
        /// <summary>
        /// Defaults to 2, so a new Manifest already carries the current format number.
        /// </summary>
        [JsonPropertyName("version")] public int Version { get; set; } = 2;
        /// <summary>
        /// Byte length of each blob in file order; Load slices the bytes after the manifest by
        /// these lengths, so their order must match the order in which Save writes the blobs.
        /// </summary>
        [JsonPropertyName("blobSizes")] public List<int> BlobSizes { get; set; } = new();
        [JsonPropertyName("annotations")] public List<AnnotationDto> Annotations { get; set; } = new();
    }

    private sealed class LegacyFile
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        /// <summary>
        /// In v1 files the base image sits inline in the JSON; System.Text.Json reads a byte array
        /// from a Base64 string.
        /// </summary>
        [JsonPropertyName("baseImagePNG")] public byte[] BaseImagePng { get; set; } = Array.Empty<byte>();
        [JsonPropertyName("annotations")] public List<AnnotationDto> Annotations { get; set; } = new();
    }

    public sealed class AnnotationDto
    {
        [JsonPropertyName("tool")] public string Tool { get; set; } = "";
        [JsonPropertyName("stamp")] public string? Stamp { get; set; }
        [JsonPropertyName("points")] public List<PointD> Points { get; set; } = new();
        [JsonPropertyName("color")] public string Color { get; set; } = "FF0000";
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("fontSize")] public double FontSize { get; set; }
        [JsonPropertyName("headScale")] public double HeadScale { get; set; }
        [JsonPropertyName("rotation")] public double Rotation { get; set; }
        [JsonPropertyName("hollow")] public bool Hollow { get; set; }
        [JsonPropertyName("labelOutside")] public bool? LabelOutside { get; set; }
        [JsonPropertyName("showName")] public bool? ShowName { get; set; }
        [JsonPropertyName("filled")] public bool? Filled { get; set; }
        [JsonPropertyName("imageFrame")] public RectD? ImageFrame { get; set; }
        [JsonPropertyName("imagePNG")] public byte[]? ImagePng { get; set; }
        /// <summary>
        /// Index into the blob list for an image annotation's PNG; Save sets it only for image
        /// annotations that have PNG data.
        /// </summary>
        [JsonPropertyName("imageBlob")] public int? ImageBlob { get; set; }

        /// <summary>
        /// Stamp and ImageFrame are copied only for their own tools, so for other tools they stay
        /// null and are left out of the JSON; ImagePng and ImageBlob stay unset here, and Save
        /// fills ImageBlob when it moves the PNG into a blob.
        /// </summary>
        public static AnnotationDto From(Annotation a) => new AnnotationDto
        {
            Tool = a.Tool.RawValue(),
            Stamp = a.Tool == EditorTool.Stamp ? a.Stamp.RawValue() : null,
            Points = new List<PointD>(a.Points),
            Color = a.ColorHex,
            Width = a.Width,
            Text = a.Text,
            FontSize = a.FontSize,
            HeadScale = a.HeadScale,
            Rotation = a.Rotation,
            ImageFrame = a.Tool == EditorTool.Image ? a.ImageFrame : null,
            Hollow = a.Hollow,
            LabelOutside = a.LabelOutside,
            ShowName = a.ShowName,
            Filled = a.Filled
        };

        /// <summary>Returns null for anything missing or corrupt (skipped on load).</summary>
        public Annotation? ToAnnotation(IReadOnlyList<byte[]>? blobs)
        {
            // An empty or unrecognized tool name drops the whole annotation.
            if (Tool.FromRawValue<EditorTool>() is not { } tool) return null;

            // A missing or unrecognized stamp name gives null, and the annotation then keeps its
            // default stamp.
            var stamp = Stamp?.FromRawValue<StampType>();

            // Color is kept only when it is exactly six hex digits, otherwise it becomes FF0000. A
            // missing labelOutside is derived: hollow true with tool Dot gives true, and hollow
            // false gives false. A missing showName or filled becomes false.
            var ann = new Annotation
            {
                Tool = tool,
                Points = new List<PointD>(Points),
                ColorHex = IsValidHex(Color) ? Color : "FF0000",
                Width = Width,
                Text = Text,
                FontSize = FontSize,
                HeadScale = HeadScale,
                Rotation = Rotation,
                Hollow = Hollow,
                LabelOutside = LabelOutside ?? (Hollow && (tool == EditorTool.Dot || stamp == StampType.NumberCircle)),
                ShowName = ShowName ?? false,
                Filled = Filled ?? false
            };
            if (stamp is { } st) ann.Stamp = st;

            if (tool == EditorTool.Image)
            {
                // A blob index inside the list wins; a missing or out-of-range index falls back to
                // the inline imagePNG, which is the only source in legacy files because they pass
                // an empty list.
                var data = ImageBlob is { } i && i >= 0 && i < blobs.Count ? blobs[i] : ImagePng;
                if (data == null || data.Length == 0) return null; // image stamp without data → skipped
                ann.ImagePng = data;
                // A missing frame becomes the default RectD, with every field zero.
                ann.ImageFrame = ImageFrame ?? default;
            }
            return ann;
        }

        /// <summary>
        /// Uri.IsHexDigit accepts both upper- and lower-case letters, so "ff0000" also passes.
        /// </summary>
        private static bool IsValidHex(string hex) =>
            hex.Length == 6 && hex.All(Uri.IsHexDigit);
    }

    // ---- load ----

    public static (byte[], List<Annotation>) Load(byte[] data)
    {
        // The binary path needs the magic and more than 16 bytes (the header size); anything else,
        // including a 16-byte header on its own, is parsed as v1 JSON.
        if (data.Length > 16 && data.AsSpan(0, 4).SequenceEqual(Magic))
        {
            // Bytes 8..15 hold the manifest length. Casting the uint64 to long turns values above
            // long.MaxValue negative, and the next check rejects those along with lengths that run
            // past the end.
            var manifestLength = (long)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8, 8));
            if (manifestLength < 0 || 16 + manifestLength > data.Length)
                throw new InvalidDataException("Corrupt project file (manifest length)");
            var manifest = JsonSerializer.Deserialize<Manifest>(data.AsSpan(16, (int)manifestLength), JsonOptions)
                           ?? throw new InvalidDataException("Corrupt project file (manifest)");

            // Blobs start right after the manifest: with a 200-byte manifest and blobSizes [1000,
            // 300], the base image is bytes 216..1215 and the stamp is bytes 1216..1515.
            long offset = 16 + manifestLength;
            var blobs = new List<byte[]>();
            foreach (var size in manifest.BlobSizes)
            {
                // Each blob must fit inside the bytes that are left; any bytes after the last blob
                // are ignored.
                if (size < 0 || offset + size > data.Length)
                    throw new InvalidDataException("Corrupt project file (blob bounds)");
                blobs.Add(data.AsSpan((int)offset, size).ToArray());
                offset += size;
            }
            // Blob 0 is the base image, so an empty list or an empty first blob cannot form a
            // project.
            if (blobs.Count == 0 || blobs[0].Length == 0)
                throw new InvalidDataException("Corrupt project file (missing base image)");

            // Annotations that ToAnnotation rejects are dropped without an error, and the rest
            // keep their file order.
            var annotations = manifest.Annotations
                .Select(dto => dto.ToAnnotation(blobs))
                .Where(a => a != null)
                .Select(a => a!)
                .ToList();
            return (blobs[0], annotations);
        }

        // The legacy layout is one JSON object; a JsonException from malformed input propagates to
        // the caller.
        var legacy = JsonSerializer.Deserialize<LegacyFile>(data.AsSpan(), JsonOptions);
        if (legacy == null)
            throw new InvalidDataException("Corrupt project file");
        if (legacy.BaseImagePng.Length == 0)
            throw new InvalidDataException("Corrupt project file (missing base image)");

        // With an empty blob list, image annotations can only take their PNG from the inline
        // imagePNG field.
        var legacyAnnotations = legacy.Annotations
            .Select(dto => dto.ToAnnotation(Array.Empty<byte[]>()))
            .Where(a => a != null)
            .Select(a => a!)
            .ToList();
        return (legacy.BaseImagePng, legacyAnnotations);
    }

    // ---- save ----

    /// <summary>
    /// The inverse of Load: blob 0 is the base image, and each image annotation's PNG follows
    /// it, its index written to that annotation's imageBlob.
    /// </summary>
    public static byte[] Save(byte[] baseImagePng, IEnumerable<Annotation> annotations)
    {
        // Index 0 is reserved for the base image, so annotation blob indices start at 1.
        var blobs = new List<byte[]> { baseImagePng };
        var manifest = new Manifest();
        foreach (var annotation in annotations)
        {
            var dto = AnnotationDto.From(annotation);
            // An image annotation without PNG data gets no imageBlob, so Load will later drop it.
            if (annotation.Tool == EditorTool.Image && annotation.ImagePng is { Length: > 0 } png)
            {
                // Count taken before Add is the index the PNG will occupy: the first image
                // annotation gets 1, the next gets 2.
                dto.ImageBlob = blobs.Count;
                blobs.Add(png);
            }
            manifest.Annotations.Add(dto);
        }
        // Sizes are taken after every blob has been collected, so the list matches the write order
        // below.
        manifest.BlobSizes = blobs.Select(b => b.Length).ToList();
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);

        // Layout: magic at 0..3, version 2 at 4..7 and manifest length at 8..15, in little-endian,
        // matching the offsets Load reads.
        var header = new byte[16];
        Magic.CopyTo(header, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4, 4), 2);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8, 8), (ulong)json.Length);
        using var stream = new MemoryStream();
        stream.Write(header);
        stream.Write(json);
        foreach (var blob in blobs) stream.Write(blob);
        return stream.ToArray();
    }

    /// <summary>A <see cref="PointD"/> as an [x, y] pair.</summary>
    private sealed class PointDConverter : JsonConverter<PointD>
    {
        /// <summary>
        /// Expects exactly [x, y]: it starts on the StartArray token and leaves the reader on
        /// EndArray. A third element throws, and so does an element that is not a number.
        /// </summary>
        public override PointD Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected [x, y]");
            reader.Read(); var x = reader.GetDouble();
            reader.Read(); var y = reader.GetDouble();
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("Expected end of [x, y]");
            return new PointD(x, y);
        }
        public override void Write(Utf8JsonWriter writer, PointD value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
        }
    }

    /// <summary>A <see cref="RectD"/> as [[x, y], [w, h]].</summary>
    private sealed class RectDConverter : JsonConverter<RectD>
    {
        /// <summary>
        /// Steps onto each inner array and reads it with ReadPair, then leaves the reader on the
        /// outer EndArray; the first pair is the origin and the second is the size.
        /// </summary>
        public override RectD Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected [[x, y], [w, h]]");
            reader.Read();
            var (ox, oy) = ReadPair(ref reader);
            reader.Read();
            var (w, h) = ReadPair(ref reader);
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("Expected end of rect");
            return new RectD(ox, oy, w, h);
        }
        /// <summary>
        /// Called with the reader on the pair's StartArray, and returns with it on the pair's
        /// EndArray, so the caller's next Read moves past the pair.
        /// </summary>
        private static (double, double) ReadPair(ref Utf8JsonReader reader)
        {
            if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("Expected [a, b]");
            reader.Read(); var a = reader.GetDouble();
            reader.Read(); var b = reader.GetDouble();
            reader.Read();
            if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("Expected end of pair");
            return (a, b);
        }
        /// <summary>
        /// Writes the origin before the size, the order that Read expects.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, RectD value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
            writer.WriteStartArray();
            writer.WriteNumberValue(value.Width);
            writer.WriteNumberValue(value.Height);
            writer.WriteEndArray();
            writer.WriteEndArray();
        }
    }
}
