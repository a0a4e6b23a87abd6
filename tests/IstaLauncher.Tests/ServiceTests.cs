namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using IXVIVAN.BelviVex.IstaLauncher.Contract;
    using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
    using IXVIVAN.BelviVex.IstaLauncherService.Impl;
    using IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using Xunit;

    public class ServiceTests
    {
        internal static IstaPackage Package(string name, string type, int patch = 10)
        {
            return new IstaPackage
            {
                PackageName = name,
                FileName = name + ".istapkg",
                MajorVersion = 4,
                MinorVersion = 50,
                PatchVersion = patch,
                PackageType = new IstaPackageType { XmlValue = type }
            };
        }

        [Fact]
        public void ServiceTasksExtractBeforeInstallingWithOneTaskIdPerAction()
        {
            var packages = new[] { Package("ISTA-DATA", "DIAGNOSE_DATA"), Package("ISTA-SYSTEM", "SYSTEM") };

            var tasks = new IstaLaucherServiceImpl().GetServiceTasks(packages).ToList();

            Assert.Equal(
                new[] { "Extracting ISTA-DATA", "Installing ISTA-DATA", "Installing ISTA-SYSTEM" },
                tasks.Select(task => task.Action + " " + task.Package.PackageName));
            Assert.All(tasks, task => Assert.Equal(InstallationTaskState.Queued, task.State));
            Assert.Equal(3, tasks.Select(task => task.TaskId).Distinct().Count());
        }

        internal static void CreateStreamDatabase(string path, string version, params string[] rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Enlist=False"))
            {
                connection.Open();
                var statements = new[]
                {
                    "CREATE TABLE RG_VERSION_STREAMDATAPRIMITIVE (VERSION TEXT, LANGUAGE TEXT, CREATIONDATE DATETIME)",
                    "CREATE TABLE STREAMDATAPRIMITIVE (ID INTEGER, DATA TEXT)",
                    "CREATE TABLE DELTA_INFO (WSI_ID INTEGER, TABLE_NAME TEXT, COLUMN_NAME TEXT, STATE TEXT)",
                    "INSERT INTO RG_VERSION_STREAMDATAPRIMITIVE VALUES ('" + version + "', 'DEDE', '2024-01-01 00:00:00')"
                };
                foreach (var sql in statements.Concat(rows))
                {
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        internal static string ReadStreamDatabase(string path)
        {
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Enlist=False"))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT group_concat(ID || '=' || DATA, ',') FROM (SELECT * FROM STREAMDATAPRIMITIVE ORDER BY ID)" +
                                                       " UNION ALL SELECT VERSION FROM RG_VERSION_STREAMDATAPRIMITIVE", connection))
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    var data = reader.GetString(0);
                    reader.Read();
                    return data + " " + reader.GetString(0);
                }
            }
        }

        [Theory]
        [InlineData("4.50.11", "1=new,2=keep,3=added 4.50.11")]
        [InlineData("4.50.09", null)]
        [InlineData(null, null)]
        public void DeltaDatabaseUpdateAppliesDeltaInfoRowsOnlyToAnOlderBuild(string deltaVersion, string expected)
        {
            var root = TestEnvironment.NewFolder("delta");
            var install = Path.Combine(root, "install");
            var temp = Path.Combine(root, "Temp");
            var original = Path.Combine(install, "SQLiteDBs", "STREAMDATAPRIMITIVE_DEDE.sqlite");
            CreateStreamDatabase(original, "4.50.10", "INSERT INTO STREAMDATAPRIMITIVE VALUES (1, 'old'), (2, 'keep')");
            var delta = Path.Combine(temp, "ISTA-DATA-DELTA", "ISTA", "SQLiteDeltaDBs", "STREAMDATAPRIMITIVE_DEDE_Delta.sqlite");
            CreateStreamDatabase(delta, deltaVersion,
                "INSERT INTO STREAMDATAPRIMITIVE VALUES (1, 'new'), (3, 'added')",
                "INSERT INTO DELTA_INFO VALUES (1, 'STREAMDATAPRIMITIVE_DEDE', 'ID', 'CHANGED'), (3, 'STREAMDATAPRIMITIVE_DEDE', 'ID', 'NEW')");
            if (deltaVersion == null)
            {
                // A delta file that cannot be read is refused like one of the wrong build.
                File.WriteAllText(delta, "no database");
            }

            var manager = new DeltaDbUpdateManager(temp, install, Package("ISTA-DATA-DELTA", "DIAGNOSE_DATA_DELTA"), null, new Database());

            if (expected == null)
            {
                Assert.Throws<DeltaDbUpdateArgumentException>(() => manager.DoDiagnoseDataDeltaUpdate());
                Assert.Equal("1=old,2=keep 4.50.10", ReadStreamDatabase(original));
            }
            else
            {
                manager.DoDiagnoseDataDeltaUpdate();
                Assert.Equal(expected, ReadStreamDatabase(original));
            }
        }
    }
}
