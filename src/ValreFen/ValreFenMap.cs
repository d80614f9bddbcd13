/*
 * Keeps a shared world map of explored fog bits and pins, saves it to a binary file, and mirrors
 * it into the game's Minimap. SharedMapData holds one bit per map pixel, grouped in 512-byte tiles
 * and merged only by OR, plus pins keyed by Guid with a total cap and a per-owner cap. Load and
 * Save use a magic number, world id, width, pixels and pins, and Load falls back to a .bak copy.
 * SharedMapView is bound to one Minimap: it diffs local explored bits against what it last offered
 * to produce changed tiles, reveals queued incoming tiles a few at a time, and keeps two-way
 * Guid/PinData maps so local pin edits and removals can be reported and remote pins shown without
 * duplicates. Results leave through submit callbacks that callers supply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValreFen;

/// <summary>
/// Dirty is set by every mutation that changed something and is cleared only by a completed Save,
/// so callers can poll it to decide when to persist.
/// </summary>
internal sealed class SharedMapData
{
    /// <summary>
    /// Immutable pin record; the default struct equality compares all six fields, which is how Put
    /// and CapturePinChanges tell whether a pin changed.
    /// </summary>
    public readonly struct MapPin
    {
        public readonly Guid Id;
        public readonly string Owner;
        public readonly string Name;
        public readonly Vector3 Position;
        public readonly Minimap.PinType Type;
        public readonly bool Checked;

        public MapPin(Guid id, string owner, string name, Vector3 position, Minimap.PinType type, bool isChecked)
        {
            Id = id;
            Owner = owner;
            Name = name;
            Position = position;
            Type = type;
            Checked = isChecked;
        }

        /// <summary>
        /// Returns a copy because the struct is readonly; Load uses it to store the canonical owner
        /// form.
        /// </summary>
        public MapPin WithOwner(string owner) => new(Id, owner, Name, Position, Type, Checked);

        /// <summary>
        /// An empty owner passes here; Load rejects empty owners separately. Only the five Icon
        /// types are allowed, and each coordinate must lie within ±20000.
        /// </summary>
        public bool IsValid => Id != Guid.Empty && Name.Length is > 0 and <= MaxPinName &&
                               Owner.Length <= 96 && Math.Abs(Position.x) <= WorldMeterLimit &&
                               Math.Abs(Position.y) <= WorldMeterLimit && Math.Abs(Position.z) <= WorldMeterLimit &&
                               Type is Minimap.PinType.Icon0 or Minimap.PinType.Icon1 or Minimap.PinType.Icon2 or
                                   Minimap.PinType.Icon3 or Minimap.PinType.Icon4;

        /// <summary>
        /// Replaces angle brackets, dollar signs and line breaks with spaces, trims, then cuts to
        /// 80 characters and trims the end again; null gives "". For example "
        /// &lt;b&gt;Camp&lt;/b&gt;\n" becomes "b Camp  /b".
        /// </summary>
        public static string CleanName(string? text)
        {
            string name = (text ?? "").Replace('<', ' ').Replace('>', ' ').Replace('$', ' ').Replace('\r', ' ')
                .Replace('\n', ' ').Trim();
            return name.Length > MaxPinName ? name[..MaxPinName].TrimEnd() : name;
        }

        /// <summary>
        /// Layout: 16 Guid bytes, owner and name as length-prefixed strings, three floats, the type
        /// as one byte, then the checked flag; Read must consume fields in the same order.
        /// </summary>
        public void Write(BinaryWriter output)
        {
            output.Write(Id.ToByteArray());
            output.Write(Owner);
            output.Write(Name);
            output.Write(Position.x);
            output.Write(Position.y);
            output.Write(Position.z);
            output.Write((byte)Type);
            output.Write(Checked);
        }

        /// <summary>
        /// Rejects pins that fail IsValid or whose name is not already in cleaned form, so a file
        /// cannot carry a name CleanName would alter; the InvalidDataException is caught by Load.
        /// </summary>
        public static MapPin Read(BinaryReader input)
        {
            Guid id = new(ReadExact(input, 16));
            string owner = input.ReadString();
            string name = input.ReadString();
            Vector3 position = new(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
            MapPin pin = new(id, owner, name, position, (Minimap.PinType)input.ReadByte(), input.ReadBoolean());
            if (!pin.IsValid || CleanName(name) != name)
            {
                throw new InvalidDataException("Invalid shared pin data.");
            }

            return pin;
        }
    }

    /// <summary>
    /// One tile is 512 bytes, or 4096 pixels; a 256-wide map has 65536 bits, which is 8192 bytes or
    /// 16 tiles.
    /// </summary>
    public const int TileBytes = 512;
    public const int MaxPins = 2048;
    public const int MaxPinsPerOwner = 256;
    private const int MaxPinName = 80;
    private const float WorldMeterLimit = 20000f;
    /// <summary>
    /// The second magic marks a file whose legacy import already happened, so MergeLegacy is not
    /// repeated after a reload.
    /// </summary>
    private const int FileMagic = 0x314D5046;
    private const int ImportedFileMagic = 0x324D5046;
    /// <summary>
    /// A 4096-wide map needs 2 MiB of pixel bytes, which leaves room for pins under this cap.
    /// </summary>
    private const int MaxFileSize = 4 * 1024 * 1024;
    public readonly int Width;
    /// <summary>
    /// Bit i is pixel (i % Width, i / Width), stored LSB-first in byte i / 8, the same layout
    /// BitArray.CopyTo produces in SharedMapView.
    /// </summary>
    public readonly byte[] Pixels;
    public int TileCount => Pixels.Length / TileBytes;
    public bool Dirty { get; private set; }
    public bool LegacyImported { get; private set; }
    public readonly Dictionary<Guid, MapPin> Pins = new();

    public SharedMapData(int width)
    {
        Width = width;
        Pixels = new byte[width * width / 8];
    }

    /// <summary>
    /// Every allowed width squared is a multiple of 4096 bits, so Pixels always splits into whole
    /// tiles.
    /// </summary>
    public static bool ValidWidth(int width) => width is 256 or 512 or 1024 or 2048 or 4096;

    /// <summary>
    /// OR-only, so explored bits are never cleared; returns true only when at least one new bit
    /// appeared. The tile must be in [0, TileCount) and source must hold at least 512 bytes, or
    /// indexing throws.
    /// </summary>
    public bool MergeTile(int tile, byte[] source)
    {
        int start = tile * TileBytes;
        bool changed = false;
        for (int i = 0; i < TileBytes; i++)
        {
            byte before = Pixels[start + i];
            byte after = (byte)(before | source[i]);
            if (after != before)
            {
                Pixels[start + i] = after;
                changed = true;
            }
        }

        Dirty |= changed;
        return changed;
    }

    /// <summary>
    /// True as soon as any byte of the tile is nonzero.
    /// </summary>
    public bool TilePresent(int tile)
    {
        int start = tile * TileBytes;
        for (int i = 0; i < TileBytes; i++)
        {
            if (Pixels[start + i] != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For an existing id, only the same owner may replace it, and an identical resend returns
    /// false without marking Dirty. A new id is refused at 2048 pins in total, or when the owner
    /// already holds 256: ++count reaches 256 only if 256 matching pins exist, so an owner with 255
    /// may add one more.
    /// </summary>
    public bool Put(MapPin pin)
    {
        if (Pins.TryGetValue(pin.Id, out MapPin oldPin))
        {
            if (oldPin.Owner != pin.Owner || oldPin.Equals(pin))
            {
                return false;
            }
        }
        else
        {
            if (Pins.Count >= MaxPins)
            {
                return false;
            }

            int count = 0;
            foreach (MapPin existing in Pins.Values)
            {
                if (existing.Owner == pin.Owner && ++count >= MaxPinsPerOwner)
                {
                    return false;
                }
            }
        }

        Pins[pin.Id] = pin;
        Dirty = true;
        return true;
    }

    /// <summary>
    /// Only the recorded owner can remove a pin; an unknown id or another owner returns false.
    /// </summary>
    public bool Remove(Guid id, string owner)
    {
        if (!Pins.TryGetValue(id, out MapPin pin) || pin.Owner != owner)
        {
            return false;
        }

        Pins.Remove(id);
        Dirty = true;
        return true;
    }

    /// <summary>
    /// One-time merge at equal width: ORs every pixel byte and adds older pins whose ids are
    /// absent, stopping at MaxPins but ignoring the per-owner cap. It returns true even if nothing
    /// new was added.
    /// </summary>
    public bool MergeLegacy(SharedMapData older)
    {
        if (LegacyImported || older.Width != Width)
        {
            return false;
        }

        for (int i = 0; i < Pixels.Length; i++)
        {
            Pixels[i] |= older.Pixels[i];
        }

        foreach (MapPin pin in older.Pins.Values)
        {
            if (Pins.Count >= MaxPins)
            {
                break;
            }

            Pins.TryAdd(pin.Id, pin);
        }

        LegacyImported = Dirty = true;
        return true;
    }

    /// <summary>
    /// Tries the main file, then the .bak; the first file that parses completely wins, a failure
    /// logs a warning and moves on, and null means neither file was usable. The stored world id
    /// must match.
    /// </summary>
    public static SharedMapData? Load(string path, long world, ManualLogSource log)
    {
        foreach (string file in new[] {path, path + ".bak"})
        {
            if (!File.Exists(file))
            {
                continue;
            }

            try
            {
                using BinaryReader input = new(File.OpenRead(file));
                // Checked before any parsing so an oversized file is never read into memory.
                if (input.BaseStream.Length > MaxFileSize)
                {
                    throw new InvalidDataException("Shared map file is too large.");
                }

                int magic = input.ReadInt32();
                if (magic is not FileMagic and not ImportedFileMagic || input.ReadInt64() != world)
                {
                    throw new InvalidDataException("Unrecognized shared map file or world ID.");
                }

                int width = input.ReadInt32();
                if (!ValidWidth(width))
                {
                    throw new InvalidDataException("Unsupported map resolution.");
                }

                // The object initializer can set the private setter because it runs inside the
                // class.
                SharedMapData data = new(width) {LegacyImported = magic == ImportedFileMagic};
                byte[] pixels = ReadExact(input, data.Pixels.Length);
                Buffer.BlockCopy(pixels, 0, data.Pixels, 0, pixels.Length);
                int pinCount = input.ReadInt32();
                if (pinCount is < 0 or > MaxPins)
                {
                    throw new InvalidDataException("Invalid shared pin count.");
                }

                for (int i = 0; i < pinCount; i++)
                {
                    MapPin pin = MapPin.Read(input);
                    // Owners stored as a bare 17-digit number are rewritten to the prefixed form
                    // before the ownership and duplicate checks; any failure rejects the whole
                    // file.
                    pin = pin.WithOwner(CanonicalOwner(pin.Owner));
                    if (pin.Owner.Length == 0 || !data.Pins.TryAdd(pin.Id, pin))
                    {
                        throw new InvalidDataException("Invalid pin ownership or duplicate pin.");
                    }
                }

                // Trailing bytes reject the file, so a damaged main file falls back to the .bak.
                if (input.BaseStream.Position != input.BaseStream.Length)
                {
                    throw new InvalidDataException("Extra bytes at the end of the shared map.");
                }

                log.LogInfo($"Loaded shared map for world {world:x16} ({width}×{width}, {pinCount} pins).");
                return data;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                                                  UnauthorizedAccessException or ArgumentException or FormatException)
            {
                log.LogWarning($"Could not read shared map {Path.GetFileName(file)}. {exception.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Writes to a .tmp file and forces it to disk. File.Replace then swaps it in and keeps the
    /// previous file as .bak, while the first save simply moves it. Exceptions are not caught here,
    /// so Dirty stays set if any step fails.
    /// </summary>
    public void Save(string path, long world)
    {
        string temporary = path + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        using (BinaryWriter output = new(stream))
        {
            output.Write(LegacyImported ? ImportedFileMagic : FileMagic);
            output.Write(world);
            output.Write(Width);
            output.Write(Pixels);
            output.Write(Pins.Count);
            foreach (MapPin pin in Pins.Values)
            {
                pin.Write(output);
            }

            output.Flush();
            // Flushing the OS buffers before the swap keeps a crash from leaving a half-written
            // file in place of the main one.
            stream.Flush(true);
        }

        if (File.Exists(path))
        {
            File.Replace(temporary, path, path + ".bak");
        }
        else
        {
            File.Move(temporary, path);
        }

        Dirty = false;
    }

    /// <summary>
    /// BinaryReader.ReadBytes returns a shorter array at end of stream instead of throwing, so the
    /// length check turns a short read into EndOfStreamException, an IOException that Load catches.
    /// </summary>
    public static byte[] ReadExact(BinaryReader input, int count)
    {
        byte[] data = input.ReadBytes(count);
        if (data.Length != count)
        {
            throw new EndOfStreamException();
        }

        return data;
    }

    /// <summary>
    /// NumberStyles.None permits only digits, so exactly 17 digits such as "12345678901234567"
    /// becomes "Steam_12345678901234567"; null becomes "" and other strings are unchanged.
    /// </summary>
    public static string CanonicalOwner(string? owner) => owner?.Length == 17 &&
                                                          ulong.TryParse(owner, NumberStyles.None,
                                                              CultureInfo.InvariantCulture, out _)
        ? "Steam_" + owner : owner ?? "";
}

internal sealed class SharedMapView
{
    /// <summary>
    /// Bound to Minimap's ExploreOthers; its bool result says whether the pixel changed and feeds
    /// fogChanged.
    /// </summary>
    private static readonly RevealSharedPixel Reveal = AccessTools.MethodDelegate<RevealSharedPixel>(
        AccessTools.DeclaredMethod(typeof(Minimap), "ExploreOthers", null, (Type[])null)!);

    private static readonly AccessTools.FieldRef<Minimap, BitArray> Explored =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
    private static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthers =
        AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
    private static readonly AccessTools.FieldRef<Minimap, Texture2D> Fog =
        AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
        AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    private const string LegacyOwner = "legacy-serversidemap";

    private delegate bool RevealSharedPixel(Minimap map, int x, int y);

    public readonly Minimap Map;
    public int Width => Map.m_textureSize;
    /// <summary>
    /// scanned is a reused buffer for the current explored bits; offered is what was last submitted
    /// per tile. Starting all zero, the first capture sends every tile with any explored bit.
    /// </summary>
    private readonly byte[] scanned;
    private readonly byte[] offered;
    private bool fogChanged;
    private float nextFogUpdate;
    /// <summary>
    /// Keyed by tile, so a newer arrival replaces an older one for the same tile that has not been
    /// rendered yet.
    /// </summary>
    private readonly Dictionary<int, byte[]> pendingTiles = new();
    /// <summary>
    /// displayed and pinIds are inverse maps kept in step by Track, ForgetPin, PinRemoved and
    /// ClearPersonalPins.
    /// </summary>
    private readonly Dictionary<Guid, Minimap.PinData> displayed = new();
    private readonly Dictionary<Minimap.PinData, Guid> pinIds = new();
    /// <summary>
    /// Pins this client created, with the record last submitted for each, used to detect later
    /// edits.
    /// </summary>
    private readonly Dictionary<Guid, SharedMapData.MapPin> owned = new();
    /// <summary>
    /// Ids of other players' pins the user deleted locally; ShowPin skips them until ForgetPin
    /// clears the id.
    /// </summary>
    private readonly HashSet<Guid> hidden = new();

    public SharedMapView(Minimap map)
    {
        Map = map;
        scanned = new byte[Width * Width / 8];
        offered = new byte[scanned.Length];
    }

    /// <summary>
    /// Returns silently when the explored array's size does not match this view's buffers. Each
    /// submitted tile is a fresh array, so later scans cannot change it.
    /// </summary>
    public void CaptureTiles(Action<int, byte[]> submit)
    {
        BitArray? bits = Explored(Map);
        if (bits is null || bits.Length != scanned.Length * 8)
        {
            return;
        }

        bits.CopyTo(scanned, 0);
        for (int offset = 0; offset < scanned.Length; offset += SharedMapData.TileBytes)
        {
            Span<byte> tile = scanned.AsSpan(offset, SharedMapData.TileBytes);
            if (tile.SequenceEqual(offered.AsSpan(offset, SharedMapData.TileBytes)))
            {
                continue;
            }

            tile.CopyTo(offered.AsSpan(offset, SharedMapData.TileBytes));
            submit(offset / SharedMapData.TileBytes, tile.ToArray());
        }
    }

    public void QueueTile(int tile, byte[] pixels)
    {
        pendingTiles[tile] = pixels;
    }

    /// <summary>
    /// Renders at most two queued tiles per call to bound per-frame work, skipping pixels already
    /// explored locally or by others. The fog texture is re-uploaded at most once per 0.5 s of the
    /// given time.
    /// </summary>
    public void RenderFog(float time)
    {
        if (pendingTiles.Count > 0)
        {
            BitArray local = Explored(Map);
            BitArray other = ExploredOthers(Map);
            for (int processed = 0; processed < 2 && pendingTiles.Count > 0; processed++)
            {
                // Takes whichever entry enumerates first; the processing order of tiles is not
                // defined.
                KeyValuePair<int, byte[]> task = pendingTiles.First();
                pendingTiles.Remove(task.Key);
                // Example: tile 3, byte 10, bit 2 gives index 3*4096 + 82 = 12370, which on a
                // 2048-wide map is x 82, y 6.
                int pixel = task.Key * SharedMapData.TileBytes * 8;
                for (int b = 0; b < SharedMapData.TileBytes; b++)
                {
                    byte value = task.Value[b];
                    if (value == 0)
                    {
                        continue;
                    }

                    for (int bit = 0; bit < 8; bit++)
                    {
                        int index = pixel + b * 8 + bit;
                        if ((value & (1 << bit)) != 0 && !local[index] && !other[index])
                        {
                            fogChanged |= Reveal(Map, index % Width, index / Width);
                        }
                    }
                }
            }
        }

        if (fogChanged && time >= nextFogUpdate)
        {
            Fog(Map).Apply();
            fogChanged = false;
            nextFogUpdate = time + 0.5f;
        }
    }

    /// <summary>
    /// Only saved pins with owner id 0 are shared. An already tracked pin keeps its Guid, so
    /// re-capturing updates it rather than duplicating it. An invalid record, such as a name that
    /// is empty after cleaning, is neither tracked nor submitted.
    /// </summary>
    public void CapturePin(Minimap.PinData pin, Action<SharedMapData.MapPin> submit)
    {
        if (!pin.m_save || pin.m_ownerID != 0)
        {
            return;
        }

        Guid id = pinIds.TryGetValue(pin, out Guid existing) ? existing : Guid.NewGuid();
        SharedMapData.MapPin record = FromPin(id, pin);
        if (!record.IsValid)
        {
            return;
        }

        Track(id, pin);
        owned[id] = record;
        submit(record);
    }

    /// <summary>
    /// Iterates a copy of the keys because owned is written inside the loop; pins no longer
    /// displayed are skipped.
    /// </summary>
    public void CapturePinChanges(Action<SharedMapData.MapPin> submit)
    {
        foreach (Guid id in new List<Guid>(owned.Keys))
        {
            if (!displayed.TryGetValue(id, out Minimap.PinData pin))
            {
                continue;
            }

            SharedMapData.MapPin record = owned[id], current = FromPin(id, pin);
            if (current.IsValid && !record.Equals(current))
            {
                owned[id] = current;
                submit(current);
            }
        }
    }

    /// <summary>
    /// Untracked pins are ignored. If the id was not ours, it is hidden so the next ShowPin will
    /// not bring it back; the removal is submitted either way.
    /// </summary>
    public void PinRemoved(Minimap.PinData pin, Action<Guid> submit)
    {
        if (!pinIds.TryGetValue(pin, out Guid id))
        {
            return;
        }

        pinIds.Remove(pin);
        displayed.Remove(id);
        if (!owned.Remove(id))
        {
            hidden.Add(id);
        }

        submit(id);
    }

    /// <summary>
    /// Shares up to 256 untracked personal pins, matching the per-owner cap, and optionally skips
    /// pins within radius of any displayed shared pin. The validity check happens first so count
    /// covers only submitted pins.
    /// </summary>
    public int PublishPersonalPins(bool skipNearby, float radius, Action<SharedMapData.MapPin> submit)
    {
        int count = 0;
        foreach (Minimap.PinData pin in Pins(Map))
        {
            if (count >= SharedMapData.MaxPinsPerOwner)
            {
                break;
            }

            if (!pin.m_save || pin.m_ownerID != 0 || pinIds.ContainsKey(pin))
            {
                continue;
            }
            if (!skipNearby || !IsNearSharedPin(pin, radius))
            {
                SharedMapData.MapPin record = FromPin(Guid.NewGuid(), pin);
                if (record.IsValid)
                {
                    CapturePin(pin, submit);
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// XZ distance ignores height differences.
    /// </summary>
    private bool IsNearSharedPin(Minimap.PinData pin, float radius)
    {
        foreach (Minimap.PinData shared in displayed.Values)
        {
            if (Utils.DistanceXZ(pin.m_pos, shared.m_pos) < radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns each non-saved shared pin into a saved personal pin unless a saved pin with the same
    /// type and name lies within 0.5 m. The copies are untracked, so they are not linked to the
    /// shared ids.
    /// </summary>
    public int CopySharedPins()
    {
        int count = 0;
        foreach (Minimap.PinData shared in displayed.Values)
        {
            if (shared.m_save || Pins(Map).Exists(pin =>
                    pin.m_save && pin.m_type == shared.m_type && pin.m_name == shared.m_name &&
                    Utils.DistanceXZ(pin.m_pos, shared.m_pos) < 0.5f))
            {
                continue;
            }

            Map.AddPin(shared.m_pos, shared.m_type, shared.m_name, true, shared.m_checked, 0L, default);
            count++;
        }

        return count;
    }

    /// <summary>
    /// Removes every valid saved personal pin. Tracked ones are untracked first and then re-shown
    /// through ShowPin as non-saved shared pins, so the shared entry stays visible. Returns how
    /// many were removed.
    /// </summary>
    public int ClearPersonalPins()
    {
        List<Minimap.PinData> pins = Pins(Map).FindAll(pin =>
            pin.m_save && pin.m_ownerID == 0 && FromPin(Guid.NewGuid(), pin).IsValid);
        foreach (Minimap.PinData pin in pins)
        {
            if (pinIds.TryGetValue(pin, out Guid id))
            {
                SharedMapData.MapPin record = FromPin(id, pin);
                pinIds.Remove(pin);
                displayed.Remove(id);
                owned.Remove(id);
                Map.RemovePin(pin);
                ShowPin(record, true);
            }
            else
            {
                Map.RemovePin(pin);
            }
        }

        return pins.Count;
    }

    /// <summary>
    /// Continues a closest-pin search: starts from the given candidate's distance, or radius if
    /// there is none, and considers only non-saved shared pins, optionally only those with an
    /// active UI element. Returns the given candidate if nothing is nearer.
    /// </summary>
    public Minimap.PinData? FindClosestPin(Vector3 position, float radius, bool mustBeVisible,
        Minimap.PinData? closest)
    {
        float closestDistance = closest is null ? radius : Utils.DistanceXZ(position, closest.m_pos);
        foreach (Minimap.PinData pin in displayed.Values)
        {
            if (pin.m_save || mustBeVisible && (!pin.m_uiElement ||
                                                !pin.m_uiElement!.gameObject.activeInHierarchy))
            {
                continue;
            }

            float distance = Utils.DistanceXZ(position, pin.m_pos);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closest = pin;
            }
        }

        return closest;
    }

    /// <summary>
    /// Hidden ids are skipped. An adopted saved pin wins over incoming data and only refreshes
    /// owned; an unchanged name, type and position updates just the checked flag; any other
    /// difference removes the old display and re-adds it.
    /// </summary>
    public void ShowPin(SharedMapData.MapPin pin, bool isOwner)
    {
        if (hidden.Contains(pin.Id))
        {
            return;
        }

        if (displayed.TryGetValue(pin.Id, out Minimap.PinData? existingByUid))
        {
            if (existingByUid.m_save)
            {
                if (isOwner)
                {
                    owned[pin.Id] = FromPin(pin.Id, existingByUid);
                }

                return;
            }

            if (existingByUid.m_name == pin.Name && existingByUid.m_type == pin.Type &&
                existingByUid.m_pos == pin.Position)
            {
                existingByUid.m_checked = pin.Checked;
                if (isOwner)
                {
                    owned[pin.Id] = FromPin(pin.Id, existingByUid);
                }

                return;
            }

            ForgetPin(pin.Id);
        }

        // For our own pin, adopt a matching personal local copy instead of duplicating it into the shared pool.
        Minimap.PinData? pinData = isOwner ? FindPersonalPin(pin) : null;
        // Added as a non-saved pin labelled with the owner's platform id; the legacy owner gets a
        // default id.
        pinData ??= Map.AddPin(pin.Position, pin.Type, pin.Name, false, pin.Checked, 0L,
            pin.Owner == LegacyOwner ? default : new Splatform.PlatformUserID(pin.Owner));
        Track(pin.Id, pinData);
        if (isOwner)
        {
            owned[pin.Id] = FromPin(pin.Id, pinData);
        }
    }

    /// <summary>
    /// Also clears the hidden mark so the id can be shown again. Adopted saved pins stay on the map
    /// and are only untracked.
    /// </summary>
    public void ForgetPin(Guid id)
    {
        owned.Remove(id);
        hidden.Remove(id);
        if (!displayed.TryGetValue(id, out Minimap.PinData pin))
        {
            return;
        }

        displayed.Remove(id);
        pinIds.Remove(pin);
        if (!pin.m_save)
        {
            Map.RemovePin(pin);
        }
    }

    /// <summary>
    /// Returns the first untracked saved personal pin with the same type, an equal cleaned name,
    /// and within 0.5 m on XZ.
    /// </summary>
    private Minimap.PinData? FindPersonalPin(SharedMapData.MapPin pin)
    {
        foreach (Minimap.PinData pinData in Pins(Map).Where(pinData =>
            pinData.m_save && !pinIds.ContainsKey(pinData) && pinData.m_ownerID == 0 &&
            pinData.m_type == pin.Type && SharedMapData.MapPin.CleanName(pinData.m_name) == pin.Name &&
            Utils.DistanceXZ(pinData.m_pos, pin.Position) < 0.5f))
        {
            return pinData;
        }

        return null;
    }

    private void Track(Guid id, Minimap.PinData pin)
    {
        displayed[id] = pin;
        pinIds[pin] = id;
    }

    /// <summary>
    /// The owner is left empty; every record in owned is built this way, so comparisons between
    /// them are not affected by the owner.
    /// </summary>
    private static SharedMapData.MapPin FromPin(Guid id, Minimap.PinData pin) =>
        new(id, "", SharedMapData.MapPin.CleanName(pin.m_name), pin.m_pos, pin.m_type, pin.m_checked);
}
