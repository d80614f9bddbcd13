/*
 * Stores, per character key, a pair of nonces for vault deposit and withdrawal, and sends the ids
 * a client finds in its player custom data. WriteClient writes three ids in a fixed order. Read
 * and Write handle a tagged, counted journal of key-to-pair entries. Write emits nothing for an
 * empty dictionary, and Read returns an empty result for an empty package.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DvergrQuartermaster
{
    /// <summary>
    /// Deposit and withdrawal nonce pair saved per character key.
    /// </summary>
    internal readonly struct VaultOwnerSave
    {
        private const int JournalTag = 0x44515635; // DQV5
        private const int MaxOwners = 100000;
        internal const int RequestBytes = 48;
        internal readonly Guid Deposit;
        internal readonly Guid Withdrawal;

        internal VaultOwnerSave(Guid deposit, Guid withdrawal)
        {
            Deposit = deposit;
            Withdrawal = withdrawal;
        }

        /// <summary>
        /// Scopes each marker to one world id, so a character keeps separate vault state per world.
        /// </summary>
        internal static string Key(long world, string marker)
        {
            return $"solrenia.dvergrquartermaster.vault/{world}/{marker}";
        }

        internal static void WriteClient(ZPackage package, Player player, long world)
        {
            Guid ReadMarker(string marker)
            {
                // A missing player, a missing entry, or a value not in 32-digit "N" form yields
                // Guid.Empty.
                return player && player.m_customData.TryGetValue(Key(world, marker), out string raw) &&
                    Guid.TryParseExact(raw, "N", out Guid value) ? value : Guid.Empty;
            }

            Guid ReadPendingDeposit()
            {
                if (!player || !player.m_customData.TryGetValue(Key(world, "deposit"), out string raw) || raw.Length < 32)
                {
                    return Guid.Empty;
                }
                // 32 base64 characters decode to exactly 24 bytes, and the last 16 become the
                // pending deposit id; shorter or malformed text gives Guid.Empty.
                Span<byte> blob = stackalloc byte[24];
                return Convert.TryFromBase64Chars(raw.AsSpan(0, 32), blob, out int bytes) && bytes == blob.Length ?
                    new Guid(blob.Slice(8)) : Guid.Empty;
            }

            // The receiver must read these ids in this order: settled deposit, pending deposit,
            // withdrawal.
            SharedVaultLink.WriteId(package, ReadMarker("deposit-settled"));
            SharedVaultLink.WriteId(package, ReadPendingDeposit());
            SharedVaultLink.WriteId(package, ReadMarker("withdrawal"));
        }

        internal static Dictionary<string, VaultOwnerSave> Read(ZPackage package)
        {
            Dictionary<string, VaultOwnerSave> result = new(StringComparer.Ordinal);
            if (package == null || package.GetPos() == package.Size()) return result;
            if (package.ReadInt() != JournalTag)
            {
                throw new InvalidDataException("Unknown bank character journal.");
            }
            int count = package.ReadInt();
            if (count < 0 || count > MaxOwners)
            {
                throw new InvalidDataException("Invalid bank character journal count.");
            }
            for (int i = 0; i < count; ++i)
            {
                string key = package.ReadString();
                Guid deposit = SharedVaultLink.ReadId(package);
                Guid withdrawal = SharedVaultLink.ReadId(package);
                // An entry needs a key and at least one non-empty id, and Dictionary.Add also
                // rejects a repeated key.
                if (string.IsNullOrEmpty(key) || deposit == Guid.Empty && withdrawal == Guid.Empty)
                {
                    throw new InvalidDataException("Invalid bank character journal entry.");
                }
                result.Add(key, new VaultOwnerSave(deposit, withdrawal));
            }
            // Leftover bytes mean the journal was not fully understood, so loading fails.
            if (package.GetPos() != package.Size())
            {
                throw new InvalidDataException("Unexpected bank character journal bytes.");
            }
            return result;
        }

        internal static void Write(ZPackage package, Dictionary<string, VaultOwnerSave> entries)
        {
            // Writing nothing keeps an empty journal readable, since Read returns an empty result
            // when no bytes are left.
            if (entries.Count == 0) return;
            // The limit is checked before anything is written, matching the cap that Read
            // enforces.
            if (entries.Count > MaxOwners)
            {
                throw new IOException("The bank character journal is full.");
            }
            package.Write(JournalTag);
            package.Write(entries.Count);
            foreach (var (key, nonce) in entries)
            {
                package.Write(key);
                SharedVaultLink.WriteId(package, nonce.Deposit);
                SharedVaultLink.WriteId(package, nonce.Withdrawal);
            }
        }
    }
}
