/*
 * Imports a binary exploration file into SharedMapData. The file holds a width header, one byte
 * per map cell (packed here into bits), then a pin count and pin records; each pin gets a new Guid
 * and the UnownedPin owner. A missing file returns null without logging, while a malformed one is
 * logged as a warning and also returns null.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace ValreFen {
    // Version 3 layout from ServerSideMap, including its pins.
    internal static class LegacyExploration
    {
        internal const string Extension = ".mod.serversidemap.explored";
        private const int LegacyVersion = 3;
        /// <summary>
        /// 24 MiB, which is 24 × 1,048,576 bytes.
        /// </summary>
        private const long FileLimit = 24L << 20;
        // Owner recorded for imported pins, which have no known owner.
        internal const string UnownedPin = "legacy-serversidemap";

        internal static SharedMapData Load(string path, ManualLogSource log)
        {
            if (!File.Exists(path)) return null;
            try
            {
                using var reader = new BinaryReader(File.OpenRead(path));
                if (reader.BaseStream.Length > FileLimit || reader.ReadInt32() != LegacyVersion)
                    throw new InvalidDataException("Unsupported ServerSideMap file version or length.");
                var width = reader.ReadInt32();
                if (!SharedMapData.ValidWidth(width)) throw new InvalidDataException("Unsupported ServerSideMap resolution.");
                var data = new SharedMapData(width);
                var raw = SharedMapData.ReadExact(reader, width * width);
                // Any nonzero byte counts as explored. Cell i sets bit i % 8 of byte i / 8, so
                // cell 10 sets bit 2 of byte 1.
                for (var i = 0; i < raw.Length; i++) if (raw[i] != 0) data.Pixels[i / 8] |= (byte)(1 << i % 8);

                var pins = reader.ReadInt32();
                if (pins is < 0 or > 65536) throw new InvalidDataException("Invalid ServerSideMap pin count.");
                var skipped = 0;
                for (var i = 0; i < pins; i++)
                {
                    // Each record is a length-prefixed string, x, y and z floats, an int pin type
                    // and a bool.
                    var name = SharedMapData.MapPin.CleanName(reader.ReadString());
                    Vector3 position = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    var type = (Minimap.PinType)reader.ReadInt32();
                    var isChecked = reader.ReadBoolean();
                    var pin = new SharedMapData.MapPin(Guid.NewGuid(), UnownedPin, name, position, type, isChecked);
                    // A skipped pin has already been fully read, so the stream stays aligned for
                    // the next record.
                    if (!pin.IsValid || data.Pins.Count >= SharedMapData.MaxPins) { skipped++; continue; }
                    data.Pins.Add(pin.Id, pin);
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Extra bytes at the end of the ServerSideMap file.");
                if (skipped > 0) log.LogWarning($"Skipped {skipped} unsupported or excess pins from ServerSideMap.");
                return data;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
                ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException)
            {
                log.LogWarning($"Could not import {Path.GetFileName(path)}. {ex.Message}");
                return null;
            }
        }
    }
}
