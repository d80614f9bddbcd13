/*
 * Keeps a persistent ledger of paid Dvergr workshop actions: the latest receipt for each player
 * and the paid state of each build site, keyed by site Guid. Requests travel as bytes through
 * Encode and Decode. IsNext and TryGetReceipt order them per player by chaining each request's
 * Prior to the stored receipt Id. Commit stores the new receipt and investment, rewrites the whole
 * ledger through the save checkpoint, and rolls the dictionaries back if anything throws. After a
 * world load, Reconcile finds or recreates each site's network object, and Project pushes the
 * stored paid state onto it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DvergrQuartermaster;

internal sealed class WorkshopLedger
{
    /// <summary>
    /// Values start at 1, so a zero byte from bad data fails the range check in Decode.
    /// </summary>
    internal enum Action : byte { Upgrade = 1, Remove = 2, Place = 3 }
    internal enum Outcome : byte { Upgraded = 1, Removed = 2, Returned = 3, Placed = 4 }

    /// <summary>
    /// Receipt for the last request handled for a player. Write and Read must keep the same field
    /// order: Id as a 16-byte array, the status byte, then the coin bytes.
    /// </summary>
    internal readonly struct Result
    {
        internal readonly Guid Id;
        internal readonly Outcome Status;
        internal readonly byte[] Coins;
        internal Result(Guid id, Outcome status, byte[] coins) { Id = id; Status = status; Coins = coins; }
        internal void Write(ZPackage package) { package.Write(Id.ToByteArray()); package.Write((byte)Status); package.Write(Coins); }
        internal static Result Read(ZPackage package)
        {
            Guid id = ReadId(package);
            Outcome status = (Outcome)package.ReadByte();
            // An empty id is refused, and the status must lie in 1..4, so a byte of 0 or 5 throws.
            if (id == Guid.Empty || (byte)status is < 1 or > (byte)Outcome.Placed)
                throw new InvalidDataException("Invalid Dvergr receipt.");
            return new(id, status, ReadBytes(package, MaxCoinRecord));
        }
    }
    /// <summary>
    /// Snapshot of a placed object that holds enough to recreate it in RecoverPlacement. Revision
    /// is a checkpoint number from RecordPlacement, or 0 when the placement was not new.
    /// </summary>
    internal readonly struct Placement
    {
        internal readonly long Revision;
        internal readonly int Prefab;
        internal readonly Vector3 Position;
        internal readonly Quaternion Rotation;
        internal readonly long Creator;
        internal readonly int CreatorIndex;
        internal Placement(long revision, int prefab, Vector3 position, Quaternion rotation, long creator,
            int creatorIndex)
        {
            Revision = revision;
            Prefab = prefab;
            Position = position;
            Rotation = rotation;
            Creator = creator;
            CreatorIndex = creatorIndex;
        }
        internal void Write(ZPackage package)
        {
            package.Write(Revision);
            package.Write(Prefab);
            package.Write(Position);
            package.Write(Rotation);
            package.Write(Creator);
            package.Write(CreatorIndex);
        }
        internal static Placement Read(ZPackage package)
        {
            Placement result = new(package.ReadLong(), package.ReadInt(), package.ReadVector3(),
                package.ReadQuaternion(), package.ReadLong(), package.ReadInt());
            // Revision 0 is accepted here, but Reconcile only recreates objects whose Revision is
            // above the native checkpoint number.
            if (result.Revision < 0 || result.Prefab == 0)
                throw new InvalidDataException("Invalid paid Dvergr placement.");
            return result;
        }
    }
    /// <summary>
    /// Paid state of one site. Removed marks it for destruction in Project. A missing
    /// PlacementCoins becomes an empty array, which Project treats as no placement payment to
    /// enforce.
    /// </summary>
    internal readonly struct Investment
    {
        internal readonly bool Removed;
        internal readonly byte[] Paid;
        internal readonly byte[] PlacementCoins;
        internal readonly Placement? Build;
        internal Investment(bool removed, byte[] paid, byte[] placementCoins = null, Placement? build = null)
        {
            Removed = removed;
            Paid = paid;
            PlacementCoins = placementCoins ?? Array.Empty<byte>();
            Build = build;
        }
    }

    internal readonly struct Request
    {
        internal readonly ZDOID NetworkId;
        internal readonly Guid Site;
        internal readonly int Prefab;
        internal readonly Vector3 Position;
        internal readonly Guid Prior;
        internal readonly Guid Id;
        internal readonly Action Type;
        internal readonly int PaidLevels;
        internal readonly byte[] Coins;
        /// <summary>
        /// Reads the network id, site id, prefab and position from the ZDO once, at construction.
        /// These are value types, so later changes to the ZDO leave the request as it was.
        /// </summary>
        internal Request(ZDO zdo, Guid prior, Guid id, Action type, int paidLevels, byte[] coins) : this(zdo.m_uid,
            DvergrBuildInvestment.SiteId(zdo), zdo.GetPrefab(), zdo.GetPosition(), prior, id, type, paidLevels, coins) { }
        private Request(ZDOID networkId, Guid site, int prefab, Vector3 position, Guid prior, Guid id, Action type,
            int paidLevels, byte[] coins)
        {
            NetworkId = networkId;
            Site = site;
            Prefab = prefab;
            Position = position;
            Prior = prior;
            Id = id;
            Type = type;
            PaidLevels = paidLevels;
            Coins = coins;
        }
        /// <summary>
        /// C# evaluates arguments left to right, so the reads happen in the same order Encode
        /// writes the fields.
        /// </summary>
        internal static Request Read(ZPackage package) => new(package.ReadZDOID(), ReadId(package), package.ReadInt(),
            package.ReadVector3(), ReadId(package), ReadId(package), (Action)package.ReadByte(), package.ReadInt(),
            ReadBytes(package, MaxCoinRecord));
    }

    /// <summary>
    /// Caps every coin byte array read from a package or from the ledger file.
    /// </summary>
    internal const int MaxCoinRecord = 1281;
    /// <summary>
    /// Limits both the per-file record counts and the number of distinct players and sites kept in
    /// memory.
    /// </summary>
    private const int MaxEntries = 100000;
    /// <summary>
    /// 32 MiB limit on the ledger file, checked on load and again before each write.
    /// </summary>
    private const int MaxFileSize = 33554432;

    private readonly SaveFileCheckpoint save;
    /// <summary>
    /// One latest receipt per player id. Each commit overwrites the player's previous entry.
    /// </summary>
    private readonly Dictionary<long, Result> receipts = new();
    private readonly Dictionary<Guid, Investment> investments = new();
    /// <summary>
    /// Scratch list reused by FindSite and cleared on each call.
    /// </summary>
    private readonly List<ZDO> sectorObjects = new();
    /// <summary>
    /// Limits the Reconcile pass to one successful run per ledger.
    /// </summary>
    private bool recoverPlacements = true;

    /// <summary>
    /// Loads the ledger from the workshop checkpoint file. A null stream means nothing has been
    /// stored yet, and the ledger starts empty. Any malformed or duplicate record throws before
    /// AcceptRead is reached.
    /// </summary>
    internal WorkshopLedger(long world)
    {
        save = WorldSaveCheckpoint.Open(WorldSaveCheckpoint.PathFor(world, WorldSaveCheckpoint.Workshop),
            WorldSaveCheckpoint.Workshop);
        using (FileStream stream = save.OpenRead(default))
        {
            if (stream != null)
            {
                if (stream.Length > MaxFileSize) throw new InvalidDataException("Dvergr payment records are too large.");
                using BinaryReader reader = new(stream);
                // The size check above keeps the length within int range for this cast.
                ZPackage package = new(reader.ReadBytes((int)stream.Length));
                // Format version 3 is the only layout Commit writes.
                if (package.ReadInt() != 3) throw new InvalidDataException("Unknown Dvergr payment format.");
                for (int count = ReadCount(package); count > 0; count--)
                {
                    Guid site = ReadId(package);
                    bool removed = package.ReadBool();
                    byte[] paid = ReadBytes(package, MaxCoinRecord);
                    byte[] placementCoins = ReadBytes(package, MaxCoinRecord);
                    Placement build = Placement.Read(package);
                    // An empty site id or a repeated one fails the whole load instead of
                    // overwriting an entry.
                    if (site == Guid.Empty || !investments.TryAdd(site, new(removed, paid, placementCoins, build)))
                        throw new InvalidDataException("Invalid Dvergr investment record.");
                }
                for (int count = ReadCount(package); count > 0; count--)
                {
                    long owner = package.ReadLong();
                    if (owner == 0 || !receipts.TryAdd(owner, Result.Read(package)))
                        throw new InvalidDataException("Invalid Dvergr owner record.");
                }
                // Trailing bytes after the receipt records are treated as corruption.
                if (package.GetPos() != package.Size()) throw new InvalidDataException("Extra Dvergr payment data.");
            }
        }
        save.AcceptRead();
    }

    /// <summary>
    /// Field order must match Request.Read. Guids go out as 16-byte arrays so ReadId's length check
    /// holds on the other side.
    /// </summary>
    internal static byte[] Encode(Request request)
    {
        ZPackage package = new();
        package.Write(request.NetworkId);
        package.Write(request.Site.ToByteArray());
        package.Write(request.Prefab);
        package.Write(request.Position);
        package.Write(request.Prior.ToByteArray());
        package.Write(request.Id.ToByteArray());
        package.Write((byte)request.Type);
        package.Write(request.PaidLevels);
        package.Write(request.Coins);
        return package.GetArray();
    }
    internal static Request Decode(ZPackage package)
    {
        Request request = Request.Read(package);
        // A sqrMagnitude above 1e10 means the position is more than 100000 units from the origin,
        // and the NaN test catches any NaN coordinate. Id must differ from Prior so a request
        // cannot chain to itself. Leftover bytes fail the request.
        if (request.Id == Guid.Empty || request.Id == request.Prior || request.Site == Guid.Empty ||
            request.NetworkId.IsNone() || request.Prefab == 0 || float.IsNaN(request.Position.sqrMagnitude) ||
            request.Position.sqrMagnitude > 10000000000 || request.Type is < Action.Upgrade or > Action.Place ||
            request.PaidLevels < 0 || package.GetPos() != package.Size())
            throw new InvalidDataException("Invalid Dvergr purchase.");
        return request;
    }

    /// <summary>
    /// Returns true when this request was already committed for the player, so a repeated request
    /// can be answered from the stored result. With no receipt, result is default with an empty Id,
    /// which Decode never lets through, so the answer is false.
    /// </summary>
    internal bool TryGetReceipt(long player, Request request, out Result result)
    {
        receipts.TryGetValue(player, out result);
        return result.Id == request.Id;
    }

    /// <summary>
    /// With a stored receipt A, only a request whose Prior is A is next; Prior B or an empty Prior
    /// is refused. With no receipt, Prior must be empty. A new player is also refused once receipts
    /// already hold MaxEntries.
    /// </summary>
    internal bool IsNext(long owner, Request request)
    {
        return (receipts.TryGetValue(owner, out Result prior) ? prior.Id == request.Prior :
            request.Prior == Guid.Empty) && (receipts.Count < MaxEntries || receipts.ContainsKey(owner));
    }

    internal bool TryGetInvestment(Guid site, out Investment investment) =>
        investments.TryGetValue(site, out investment);

    /// <summary>
    /// A new placement gets one past the current checkpoint number, for example 8 when
    /// Current.Number is 7. Other placements get 0. A missing creator reads as 0 and a missing
    /// creator index as -1.
    /// </summary>
    internal Placement RecordPlacement(ZDO zdo, bool newPlacement)
    {
        return new(newPlacement ? save.Current.Number + 1 : 0, zdo.GetPrefab(), zdo.GetPosition(), zdo.GetRotation(),
            zdo.GetLong(ZDOVars.s_creator, 0), zdo.GetInt(ZDOVars.s_creatorIndex, -1));
    }

    /// <summary>
    /// Checks the site limit before changing any state. It then updates both dictionaries,
    /// serializes the full ledger in format 3 (investments, then receipts), and writes it through
    /// the checkpoint. If anything fails, including the file write, both entries are restored and
    /// the exception is rethrown.
    /// </summary>
    internal void Commit(long owner, Guid site, Result result, Investment? investment)
    {
        bool hadReceipt = receipts.TryGetValue(owner, out Result priorReceipt);
        bool hadInvestment = investments.TryGetValue(site, out Investment priorInvestment);
        if (investment.HasValue && !hadInvestment && investments.Count >= MaxEntries)
            throw new InvalidDataException("The Dvergr investment record limit was reached.");
        try
        {
            // The dictionaries are updated before serializing so the written file already includes
            // this commit.
            receipts[owner] = result;
            if (investment.HasValue) investments[site] = investment.Value;

            ZPackage package = new();
            package.Write(3);
            package.Write(investments.Count);
            foreach ((Guid id, Investment record) in investments)
            {
                package.Write(id.ToByteArray());
                package.Write(record.Removed);
                package.Write(record.Paid);
                package.Write(record.PlacementCoins);
                record.Build.Value.Write(package);
            }
            package.Write(receipts.Count);
            foreach ((long player, Result record) in receipts)
            {
                package.Write(player);
                record.Write(package);
            }
            byte[] bytes = package.GetArray();
            if (bytes.Length > MaxFileSize) throw new InvalidDataException("Dvergr payment records are too large.");
            save.Write(stream => stream.Write(bytes, 0, bytes.Length));
        }
        catch
        {
            // Puts back exactly what was there before. An entry that did not exist is removed, not
            // reset to a default.
            if (hadReceipt) receipts[owner] = priorReceipt;
            else receipts.Remove(owner);
            if (hadInvestment) investments[site] = priorInvestment;
            else investments.Remove(site);
            throw;
        }
    }

    /// <summary>
    /// Tries the given network id first. A default ZDOID is the usual starting point when only the
    /// stored placement is known. It then scans the zone containing the position. A match needs the
    /// same prefab, a distance under 0.5 units (square under 0.25), and the same site id.
    /// </summary>
    internal ZDO FindSite(Guid site, int prefab, Vector3 position, ZDOID networkId = default)
    {
        bool Matches(ZDO zdo) => zdo != null && zdo.GetPrefab() == prefab &&
            Vector3.SqrMagnitude(zdo.GetPosition() - position) < .25f && DvergrBuildInvestment.SiteId(zdo) == site;
        ZDO exact = ZDOMan.instance.GetZDO(networkId);
        if (Matches(exact)) return exact;
        sectorObjects.Clear();
        // Only the single zone containing the position is scanned, not its neighbours.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), default(SimulationDistance),
            sectorObjects, null);
        foreach (ZDO zdo in sectorObjects) if (Matches(zdo)) return zdo;
        return null;
    }

    /// <summary>
    /// Does nothing until both ZDOMan and ZNetScene exist. A missing object is recreated only when
    /// the site is not removed and its Revision is above the native checkpoint number.
    /// </summary>
    internal void Reconcile()
    {
        if (!recoverPlacements || ZDOMan.instance == null || !ZNetScene.instance) return;
        foreach ((Guid site, Investment investment) in investments)
        {
            Placement build = investment.Build.Value;
            ZDO zdo = FindSite(site, build.Prefab, build.Position);
            if (zdo == null && !investment.Removed && build.Revision > save.NativeRequirement.Number)
                zdo = RecoverPlacement(build);
            Project(zdo, site, investment);
        }
        // The flag is cleared only after the loop. If RecoverPlacement throws, the flag stays set
        // and a later call runs the pass again.
        recoverPlacements = false;
    }

    /// <summary>
    /// The prefab must exist and carry both DvergrBuildInvestment and ZNetView, or the restore
    /// throws. The ZNetView's persistent, distant and type flags are copied onto the new ZDO.
    /// </summary>
    private static ZDO RecoverPlacement(Placement build)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(build.Prefab);
        if (!prefab || !prefab.TryGetComponent(out DvergrBuildInvestment _) || !prefab.TryGetComponent(out ZNetView view))
            throw new InvalidDataException("The paid Dvergr prefab could not be restored.");
        ZDO zdo = ZDOMan.instance.CreateNewZDO(build.Position, build.Prefab);
        zdo.Persistent = view.m_persistent;
        zdo.Distant = view.m_distant;
        zdo.Type = view.m_type;
        zdo.SetPrefab(build.Prefab);
        zdo.SetRotation(build.Rotation);
        zdo.Set(ZDOVars.s_creator, build.Creator);
        zdo.Set(ZDOVars.s_creatorIndex, build.CreatorIndex);
        return zdo;
    }

    /// <summary>
    /// For a removed site, takes ownership and destroys the live instance if the scene has one,
    /// otherwise the ZDO itself. Otherwise it writes only what differs from the paid state, then
    /// force-sends the ZDO. When nothing differs, the object is left alone.
    /// </summary>
    internal static void Project(ZDO zdo, Guid site, Investment investment)
    {
        if (zdo == null || !zdo.IsValid()) return;
        if (investment.Removed)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            if (ZNetScene.instance.FindInstance(zdo.m_uid) is { } instance && instance)
                ZNetScene.instance.Destroy(instance);
            else ZDOMan.instance.DestroyZDO(zdo);
            return;
        }
        bool upgradesChanged = !DvergrBuildInvestment.SameUpgrades(zdo, investment.Paid);
        // An empty PlacementCoins array skips the placement comparison entirely.
        bool placementChanged = investment.PlacementCoins.Length != 0 &&
            !DvergrBuildInvestment.SamePlacement(zdo, investment.PlacementCoins);
        if (!upgradesChanged && !placementChanged) return;
        zdo.SetOwner(ZDOMan.GetSessionID());
        // The site id is rewritten along with any change, so a recreated object becomes linked to
        // its site.
        DvergrBuildInvestment.SetSiteId(zdo, site);
        if (upgradesChanged) DvergrBuildInvestment.SetUpgrades(zdo, investment.Paid);
        if (placementChanged) DvergrBuildInvestment.SetPlacement(zdo, investment.PlacementCoins);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    private static int ReadCount(ZPackage package)
    {
        int count = package.ReadInt();
        if (count is < 0 or > MaxEntries) throw new InvalidDataException("Invalid Dvergr record count.");
        return count;
    }
    /// <summary>
    /// A Guid needs exactly 16 bytes; any other length throws instead of reaching the Guid
    /// constructor.
    /// </summary>
    private static Guid ReadId(ZPackage package)
    {
        byte[] bytes = ReadBytes(package, 16);
        if (bytes.Length != 16) throw new InvalidDataException("Invalid Dvergr receipt identifier.");
        return new(bytes);
    }
    /// <summary>
    /// Reads an int length prefix and then that many bytes. Before allocating, it rejects a
    /// negative length, one above maximum, or one longer than the bytes left in the package.
    /// </summary>
    private static byte[] ReadBytes(ZPackage package, int maximum)
    {
        int count = package.ReadInt();
        if (count is < 0 || count > maximum || count > package.Size() - package.GetPos())
            throw new InvalidDataException("Invalid Dvergr record length.");
        byte[] bytes = new byte[count];
        for (int i = 0; i < count; i++) bytes[i] = package.ReadByte();
        return bytes;
    }
}
