/*
 * Persists and validates two server-side journals of shared vault transfers in a ZPackage. Pending
 * withdrawals are keyed by transaction id and hold a nonce plus serialized item bytes. Settled
 * deposits are keyed the same way and hold the stack size, nonce and outcome. Each Read method
 * treats a null or fully consumed package as an empty journal, checks a leading tag and a bounded
 * count, and throws InvalidDataException on anything else, so a corrupt save fails instead of
 * loading partially. Write methods emit the newer tag, and the readers also accept the older tag
 * of each journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DvergrQuartermaster
{
    /// <summary>
    /// What the server did with a shared deposit. It travels as a byte in the journal and the RPCs;
    /// only Accepted and Returned are settled.
    /// </summary>
    internal enum VaultTransferOutcome : byte { Retry, Accepted, Returned }

    /// <summary>
    /// One pending withdrawal: Id is its nonce, Item the payload bytes, and Batch says those bytes
    /// are capped by VaultBatch.MaxPayloadBytes instead of MaxItemBytes.
    /// </summary>
    internal sealed class SharedVaultReceipt
    {
        private const int JournalTag = 0x44515631; // DQV1
        private const int BatchJournalTag = 0x44515634; // DQV4
        internal const int MaxPending = 1024;
        internal const int MaxItemBytes = 16384;
        internal readonly Guid Id;
        internal readonly byte[] Item;
        internal readonly bool Batch;
        private const int DepositTag = 0x44515632; // DQV2
        private const int TransferTag = 0x44515633; // DQV3

        internal SharedVaultReceipt(Guid id, byte[] item, bool batch = false)
        {
            Id = id;
            Item = item;
            Batch = batch;
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 hash of data, creating and disposing a hasher on each call.
        /// </summary>
        internal static byte[] Digest(byte[] data)
        {
            using SHA256 hash = SHA256.Create();
            return hash.ComputeHash(data);
        }

        internal static Dictionary<string, SharedVaultReceipt> ReadPending(ZPackage package)
        {
            Dictionary<string, SharedVaultReceipt> pending = new(StringComparer.Ordinal);
            // A null package or one already read to its end means nothing was saved, not a corrupt
            // journal.
            if (package == null || package.GetPos() == package.Size())
            {
                return pending;
            }

            int tag = package.ReadInt();
            if (tag != JournalTag && tag != BatchJournalTag)
            {
                throw new InvalidDataException("Unknown vault withdrawal journal.");
            }

            int count = package.ReadInt();
            if (count < 0 || count > MaxPending)
            {
                throw new InvalidDataException("Invalid vault withdrawal count.");
            }

            for (int i = 0; i < count; ++i)
            {
                string transactionId = package.ReadString();
                Guid nonce = new(package.ReadByteArray(16));
                // Only the batch journal carries a per-entry flag, so entries from the older
                // single-item journal load as non-batch.
                bool batch = tag == BatchJournalTag && package.ReadBool();
                int itemLength = package.ReadInt();
                // The remaining-bytes bound stops a damaged length from reading past the data; for
                // example, a length of 500 with 120 bytes left is rejected.
                if (itemLength <= 0 || itemLength > (batch ? VaultBatch.MaxPayloadBytes : MaxItemBytes) || itemLength > package.Size() - package.GetPos())
                {
                    throw new InvalidDataException("Invalid vault withdrawal payload.");
                }

                // Dictionary.Add throws on a repeated transaction id, so a journal with duplicates
                // fails to load.
                pending.Add(transactionId, new SharedVaultReceipt(nonce, package.ReadByteArray(itemLength), batch));
            }

            return pending;
        }

        internal static void WritePending(ZPackage package, Dictionary<string, SharedVaultReceipt> pending)
        {
            // The batch tag and per-entry flags are written only when some receipt is a batch, so
            // a journal of plain receipts keeps the older layout.
            bool batch = pending.Values.Any((SharedVaultReceipt receipt) => receipt.Batch);
            package.Write(batch ? BatchJournalTag : JournalTag);
            package.Write(pending.Count);
            foreach (KeyValuePair<string, SharedVaultReceipt> entry in pending)
            {
                package.Write(entry.Key);
                // The nonce goes out as 16 single bytes, matching the raw ReadByteArray(16) in
                // ReadPending.
                foreach (byte value in entry.Value.Id.ToByteArray())
                {
                    package.Write(value);
                }
                if (batch)
                {
                    package.Write(entry.Value.Batch);
                }
                package.Write(entry.Value.Item);
            }
        }

        internal static Dictionary<string, (long Stack, Guid Nonce, VaultTransferOutcome Outcome)> ReadDeposits(ZPackage package)
        {
            Dictionary<string, (long, Guid, VaultTransferOutcome)> deposits = new(StringComparer.Ordinal);
            if (package == null || package.GetPos() == package.Size())
            {
                return deposits;
            }

            int tag = package.ReadInt();
            if (tag != DepositTag && tag != TransferTag)
            {
                throw new InvalidDataException("Unknown vault transfer journal.");
            }

            int count = package.ReadInt();
            if (count < 0 || count > 100000)
            {
                throw new InvalidDataException("Invalid vault transfer count.");
            }

            for (int i = 0; i < count; ++i)
            {
                string transactionId = package.ReadString();
                long stack = package.ReadLong();
                Guid nonce = new(package.ReadByteArray(16));
                // The older deposit journal has no outcome byte, so its entries count as Accepted.
                VaultTransferOutcome outcome = tag == TransferTag ? (VaultTransferOutcome)package.ReadByte() : VaultTransferOutcome.Accepted;
                // Retry and any byte outside the enum are refused, because only settled outcomes
                // belong here.
                if (outcome != VaultTransferOutcome.Accepted && outcome != VaultTransferOutcome.Returned)
                {
                    throw new InvalidDataException("Unknown vault transfer outcome.");
                }

                deposits.Add(transactionId, (stack, nonce, outcome));
            }

            return deposits;
        }

        internal static void WriteDeposits(ZPackage package, Dictionary<string, (long Stack, Guid Nonce, VaultTransferOutcome Outcome)> deposits)
        {
            package.Write(TransferTag);
            package.Write(deposits.Count);
            foreach (KeyValuePair<string, (long Stack, Guid Nonce, VaultTransferOutcome Outcome)> entry in deposits)
            {
                package.Write(entry.Key);
                package.Write(entry.Value.Stack);
                foreach (byte value in entry.Value.Nonce.ToByteArray())
                {
                    package.Write(value);
                }
                package.Write((byte)entry.Value.Outcome);
            }
        }
    }
}
