/*
 * Holds a manifest's version, date and entries; the date starts as DateTime.MinValue and the entry
 * list starts empty, not null.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ManifestGenerator
{
    class Manifest
    {
        public Int32 version;
        public DateTime date = default(DateTime);
        public List<ManifestEntry> entries = new List<ManifestEntry>();
    };
}
