/*
 * Holds the fields of one acceptance line recorded on this machine behind getters, setters and
 * properties; the string fields start empty rather than null.
 */
using System;

namespace Licensing
{
    /// <summary>
    /// One acceptance line as recorded on this machine.
    /// </summary>
    internal sealed class AcceptanceRecord
    {
        private Guid folderId;
        /// <summary>
        /// Nullable, unlike the folder id above, so a line can exist with no linked folder.
        /// </summary>
        private Guid? linkedFolderId;
        private string agreementCode = string.Empty;
        private string textHash = string.Empty;
        private string notes = string.Empty;
        /// <summary>
        /// Not nullable: a line with no time keeps default(DateTime), which AgreementClient.Resolve
        /// treats as no time recorded and replaces with the account catalog's time.
        /// </summary>
        private DateTime acceptedUtc;
        private string reason = string.Empty;

        internal Guid GetFolderId()
        {
            return folderId;
        }

        internal void SetFolderId(Guid value)
        {
            folderId = value;
        }

        internal Guid? GetLinkedFolderId()
        {
            return linkedFolderId;
        }

        internal void SetLinkedFolderId(Guid? value)
        {
            linkedFolderId = value;
        }

        internal string GetAgreementCode()
        {
            return agreementCode;
        }

        internal void SetAgreementCode(string value)
        {
            agreementCode = value;
        }

        internal string GetTextHash()
        {
            return textHash;
        }

        internal void SetTextHash(string value)
        {
            textHash = value;
        }

        internal string? Title { get; set; }

        internal string? Locale { get; set; }

        internal string GetNotes()
        {
            return notes;
        }

        internal void SetNotes(string value)
        {
            notes = value;
        }

        internal DateTime GetAcceptedUtc()
        {
            return acceptedUtc;
        }

        internal void SetAcceptedUtc(DateTime value)
        {
            acceptedUtc = value;
        }

        internal string? Signature { get; set; }

        internal string GetReason()
        {
            return reason;
        }

        internal void SetReason(string value)
        {
            reason = value;
        }
    }
}
