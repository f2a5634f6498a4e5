/*
 * Holds one saved module's archive bytes and exposes its area, module info and instance resources
 * on demand. The archive is parsed into entries on first use and cached; Git and Ifo parse a fresh
 * GffFile from those entries on every read, using the save's code page.
 */
using System.Linq;
using Pelbenia.Core.Formats.Erf;
using Pelbenia.Core.Formats.Gff;
using Pelbenia.Core.IO;
using Pelbenia.Core.Resources;

namespace Pelbenia.Core.World
{
    /// <summary>
    /// Wrapper around a saved module (.sav), read lazily.
    /// </summary>
    public sealed class ModuleState
    {
        public ModuleState(string module, byte[] sav)
        {
            Module = module;
            Sav = sav;
            // Starts empty; callers fill it.
            Templates = new System.Collections.Generic.Dictionary<uint, string>();
        }

        public string Module { get; }
        public byte[] Sav { get; }
        public System.Collections.Generic.Dictionary<uint, string> Templates { get; }
        public int PendingEvents { get; init; }
        /// <summary>Text code page of the save's strings.</summary>
        public TextCodePage Page { get; init; }

        private System.Collections.Generic.List<ErfEntry> _entries;

        private System.Collections.Generic.List<ErfEntry> Entries
        {
            get { return _entries ??= ErfWriter.Read(Sav); }
        }

        public GffFile Git
        {
            get
            {
                // Each read parses the data again, so edits to a returned file are not seen by the
                // next read; First throws when the archive holds no entry of this type.
                return GffFile.Read(Entries.First(e => e.Type == ResourceType.Git).Data, Page);
            }
        }

        public GffFile Ifo
        {
            get
            {
                return GffFile.Read(Entries.First(e => e.Type == ResourceType.Ifo).Data, Page);
            }
        }

        public byte[] Are
        {
            get { return Entries.First(e => e.Type == ResourceType.Are).Data; }
        }

        /// <summary>
        /// Stored resources in their save order, as (resref, type) pairs.
        /// </summary>
        public System.Collections.Generic.IEnumerable<(string ResRef, ResourceType Type)> Resources
        {
            get { return Entries.Select(e => (e.ResRef, e.Type)); }
        }
    }
}
