/*
 * Data holders for the alternatives list: a rule pairs a status with arrays of keys and two texts,
 * and a match result starts unmatched with Status.Unknown.
 */
using System.Collections.Generic;

namespace TortaNor
{
    public sealed class AltRule
    {
        public Status Status;
        public List<string[]> Keys = new List<string[]>();
        public string Alternatives = "";
        public string Note = "";
    }

    public sealed class AltMatch
    {
        public bool Matched;
        public Status Status = Status.Unknown;
        public string Alternatives = "";
        public string Note = "";
    }
}
