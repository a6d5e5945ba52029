/*
 * Checks VersionXML against a three-version document whose elements are not in numeric order, with
 * 1020 last. The highest version and the ranges must therefore come from the number attributes,
 * not from where the elements sit.
 */
using POPs_UpdateMiddleEast.Classes;
using Xunit;

public class VersionXMLTests
{
    /// <summary>
    /// 1023 has no sql attribute and 1021 no files attribute, which tests that an absent flag reads
    /// as false; 1020 sets sql="false" explicitly.
    /// </summary>
    internal const string Xml = @"<versions>
  <version number=""1021"" sql=""true""><feature>Faster reports</feature></version>
  <version number=""1023"" files=""true"" mea=""true""><feature>New menu</feature><feature>Arabic receipts</feature></version>
  <version number=""1020"" files=""true"" sql=""false""><feature>Old</feature></version>
</versions>";

    readonly VersionXML versions = new VersionXML(Xml);

    [Fact]
    public void RangeIsAboveFromUpToAndIncludingToAndLastIsTheHighest()
    {
        Assert.Equal(1023, versions.GetLastVersion());
        // 1020 itself is left out and 1023 included, since the range excludes from and includes
        // to.
        Assert.Equal(new[] { 1021, 1023 }, versions.GetAllVersionsBetween(1020, 1023));
        // Ending at 1022 drops 1023 even though 1022 is not a listed version.
        Assert.Equal(new[] { 1021 }, versions.GetAllVersionsBetween(1020, 1022));
    }

    [Fact]
    public void FeaturesAndFlagsBelongToTheirVersion()
    {
        Assert.Equal(new[] { "New menu", "Arabic receipts" }, versions.GetVersionFeatures(1023));
        Assert.True(versions.IsVersionHasFiles(1023));
        Assert.True(versions.IsVersionHasMEA(1023));
        Assert.False(versions.IsVersionHasSQL(1023));
        Assert.True(versions.IsVersionHasSQL(1021));
        Assert.False(versions.IsVersionHasFiles(1021));
        Assert.False(versions.IsVersionHasSQL(1020));
    }
}
