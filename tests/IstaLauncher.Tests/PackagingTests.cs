namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;
    using Xunit;

    public class PackagingTests
    {
        internal const string MetaNamespace = "http://www.ixvivan.com/ista/v2";

        /// <summary>
        /// Each part is written to folder/src/&lt;part&gt; holding "content of &lt;part&gt;" and
        /// packed under its own path, so tests can check extracted text exactly. ServiceHostTests
        /// also builds its download through this helper.
        /// </summary>
        internal static string BuildPackage(string folder, string fileName, params string[] partPaths)
        {
            var package = Path.Combine(folder, fileName);
            var files = partPaths.Select(part => new KeyValuePair<string, string>(
                part, TestEnvironment.WriteFile(folder, "src/" + part, "content of " + part))).ToList();
            new TricPackageCompressor(package, files).CompressFile(1, null, null, false);
            return package;
        }

        [Fact]
        public void PackageBuiltFromFilesExtractsIntoDestination()
        {
            var folder = TestEnvironment.NewFolder("pkg");
            var package = BuildPackage(folder, "ISTA-DATA_4.50.10.istapkg", "ISTA/testdata/readme.txt", "ISTA/SQLiteDBs/a.sqlite");
            var destination = Path.Combine(folder, "Temp", "ISTA-DATA");

            new TricPackagingManager().Decompress(package, destination, null);

            Assert.Equal("content of ISTA/testdata/readme.txt", File.ReadAllText(Path.Combine(destination, "ISTA/testdata/readme.txt")));
            Assert.True(File.Exists(Path.Combine(destination, "ISTA/SQLiteDBs/a.sqlite")));
            // The package's own "_rels" bookkeeping must not be extracted next to the data parts.
            Assert.False(Directory.Exists(Path.Combine(destination, "_rels")));
        }

        [Fact]
        public void UnsignedOrForeignArchiveFailsTheSignatureCheck()
        {
            var folder = TestEnvironment.NewFolder("pkg");
            var package = BuildPackage(folder, "unsigned.istapkg", "ISTA/readme.txt");
            var notAPackage = TestEnvironment.WriteFile(folder, "plain.istapkg", "no zip");

            // BuildPackage adds no signature, so its output fails the check. A file that is not a
            // zip at all must return false rather than throw.
            Assert.False(new TricPackagingManager().CheckArchivePackage(package));
            Assert.False(new TricPackagingManager().CheckArchivePackage(notAPackage));
        }

        [Fact]
        public void PartPointingOutsideTheDestinationIsRefused()
        {
            var folder = TestEnvironment.NewFolder("pkg");
            var package = Path.Combine(folder, "evil.istapkg");
            // The zip is built by hand because BuildPackage cannot produce an entry whose name
            // climbs out of the destination.
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
                {
                    // Giving txt a content type makes "../evil.txt" a typed part, so the only
                    // reason left to refuse it is its path.
                    writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"txt\" ContentType=\"text/xml\" /></Types>");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open()))
                {
                    writer.Write("outside");
                }
            }

            var destination = Path.Combine(folder, "Temp", "Pkg");
            Assert.Throws<InvalidOperationException>(() => new TricPackagingManager().Decompress(package, destination, null));
            // folder/Temp/evil.txt is destination/../evil.txt, so this proves nothing was written
            // before the refusal.
            Assert.False(File.Exists(Path.Combine(folder, "Temp", "evil.txt")));
        }

        [Fact]
        public void MetadataWithIncludedDependencyIsParsedAndUnreleasedIncludeStaysUnresolved()
        {
            var folder = TestEnvironment.NewFolder("meta");
            // The file name must match the xi:include href in the data meta file.
            var system = TestEnvironment.WriteFile(folder, "IXVIVAN_ISPI_ISTA-META_SYSTEM.xml",
                "<istaPackageGroup xmlns=\"" + MetaNamespace + "\" validFrom=\"2024-01-01T00:00:00\" majorVersion=\"4\" minorVersion=\"50\" patchVersion=\"0\">" +
                "<istaPackage packageName=\"ISTA-SYSTEM\" majorVersion=\"4\" minorVersion=\"50\" patchVersion=\"0\" revision=\"0\" isRequired=\"true\">" +
                "<packageType>SYSTEM</packageType><fileName>ISTA-SYSTEM.msi</fileName></istaPackage></istaPackageGroup>");
            var data = TestEnvironment.WriteFile(folder, "IXVIVAN_ISPI_ISTA-META_4.50.10.xml",
                "<istaPackageGroup xmlns=\"" + MetaNamespace + "\" xmlns:xi=\"http://www.w3.org/2001/XInclude\" validFrom=\"2024-01-01T00:00:00\" majorVersion=\"4\" minorVersion=\"50\" patchVersion=\"10\">" +
                "<istaPackage packageName=\"ISTA-DATA\" majorVersion=\"4\" minorVersion=\"50\" patchVersion=\"10\" revision=\"0\" isRequired=\"true\">" +
                "<packageType>DIAGNOSE_DATA</packageType><fileName>ISTA-DATA_4.50.10.istapkg</fileName><targetSize>1024</targetSize>" +
                "<dependencies><xi:include href=\"IXVIVAN_ISPI_ISTA-META_SYSTEM.xml\" /></dependencies></istaPackage></istaPackageGroup>");
            var manager = new TricPackagingManager();

            // The second argument lists the meta files an include may resolve against. With the
            // SYSTEM file listed, the dependency group is filled in.
            var resolved = manager.DeserializeIstaPackageStructure(data, new[] { data, system });
            var package = resolved.IstaPackageList.Single();
            Assert.Equal(PackageTypeBase.DiagnoseData, package.Type.Value);
            Assert.Equal(1024, package.TargetSize);
            Assert.Equal("ISTA-SYSTEM", package.Dependencies.IstaPackageGroup.IstaPackageList.Single().PackageName);

            // With only the data file listed, the include stays unresolved. The group is null, but
            // the target's full path is still recorded from the href.
            var unresolved = manager.DeserializeIstaPackageStructure(data, new[] { data });
            var dependencies = unresolved.IstaPackageList.Single().Dependencies;
            Assert.Null(dependencies.IstaPackageGroup);
            Assert.Equal(system, dependencies.IstaInstallationMetaFiles.Single().FilePath);
        }

        [Fact]
        public void MetadataThatBreaksTheSchemaIsIgnored()
        {
            var folder = TestEnvironment.NewFolder("meta");
            // A non-integer majorVersion and an unknown element break the schema. The result is
            // null rather than an exception.
            var broken = TestEnvironment.WriteFile(folder, "IXVIVAN_ISPI_ISTA-META_bad.xml",
                "<istaPackageGroup xmlns=\"" + MetaNamespace + "\" majorVersion=\"four\"><unknown /></istaPackageGroup>");

            Assert.Null(new TricPackagingManager().DeserializeIstaPackageStructure(broken));
        }

        [Fact]
        public void Md5IsComparedCaseInsensitively()
        {
            var file = TestEnvironment.WriteFile(TestEnvironment.NewFolder("md5"), "a.txt", "abc");
            using (var checker = new Md5Checker())
            {
                // The same digest in upper- and lower-case hex must both match.
                Assert.True(checker.IsMd5Fine(file, "900150983CD24FB0D6963F7D28E17F72"));
                Assert.True(checker.IsMd5Fine(file, "900150983cd24fb0d6963f7d28e17f72"));
                Assert.False(checker.IsMd5Fine(file, "00000000000000000000000000000000"));
            }
        }
    }
}
