/*
 * Parses the versions.xml text once and answers queries about it by version number. The
 * constructor keeps only the root's direct version elements. Each query reads their number
 * attribute as an int, so a missing or non-numeric number throws when a query reaches it, not at
 * parse time. A flag counts as set only when its attribute reads as true; an absent attribute or
 * false both mean not set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace POPs_UpdateMiddleEast.Classes
{
    //versions.xml of the update server, one element a version (1.0.2.3 is 1023):
    //<versions>
    //  <version number="1023" files="true" sql="true" mea="false">
    //    <feature>a feature line</feature>
    //  </version>
    //</versions>
    public class VersionXML
    {
        readonly XElement[] versions;

        public VersionXML(string xml)
        {
            versions = XDocument.Parse(xml).Root.Elements("version").ToArray();
        }

        static int Number(XElement version)
        {
            return (int)version.Attribute("number");
        }

        IEnumerable<XElement> Find(int version)
        {
            // Duplicate numbers all match, so a flag holds if any duplicate sets it, and the
            // features of every duplicate are joined in document order.
            return versions.Where(v => Number(v) == version);
        }

        bool HasFlag(int version, string flag)
        {
            return Find(version).Any(v => (bool?)v.Attribute(flag) == true);
        }

        public int GetLastVersion()
        {
            // Max throws InvalidOperationException when the document has no version elements.
            return versions.Max(v => Number(v));
        }

        //the versions above from, up to and including to
        public int[] GetAllVersionsBetween(int from, int to)
        {
            // Results keep document order and are not sorted. For elements 1021, 1023, 1020, the
            // range from 1020 to 1023 gives 1021 then 1023, and 1020 is left out by the strict
            // lower bound.
            return versions.Select(Number).Where(v => v > from && v <= to).ToArray();
        }

        public string[] GetVersionFeatures(int version)
        {
            return Find(version).Elements("feature").Select(f => f.Value).ToArray();
        }

        public bool IsVersionHasFiles(int version)
        {
            return HasFlag(version, "files");
        }

        public bool IsVersionHasSQL(int version)
        {
            return HasFlag(version, "sql");
        }

        public bool IsVersionHasMEA(int version)
        {
            return HasFlag(version, "mea");
        }
    }
}
