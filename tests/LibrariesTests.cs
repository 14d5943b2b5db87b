/*
 * Checks the shared libraries on their own: writing to the system event log and naming the
 * application, DataContract round trips of the intraop case export, and the modularity bit field
 * helpers. The log test reads entries back from a local Mono event log folder set through
 * MONO_EVENTLOG_TYPE. The naming test sets AppDomain keys and clears them again in finally, so
 * other tests see them unset.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using BitFieldLibrary;
using IxlaNo.Logging;
using SharedTransferObjects;
using Xunit;

namespace Tests
{
    public class SystemLogTests
    {
        [Fact]
        public void WritesEntriesToTheSystemLogUnderTheApplicationName()
        {
            var folder = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));
            // Set before the first write, so the entries go to a fresh folder and the index checks
            // below see only this test's two entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            var source = new SystemEventLogger().GetApplicationName();

            SystemLog.Warn("disk nearly full");
            SystemLog.LogException(new InvalidOperationException("broken"));

            var log = new EventLog(EventLog.LogNameFromSourceName(source, "."));
            var entries = log.Entries.Cast<System.Diagnostics.EventLogEntry>().Where(e => e.Source == source).ToList();
            Assert.Equal(EventLogEntryType.Warning, entries[0].EntryType);
            Assert.Equal("disk nearly full", entries[0].Message);
            Assert.Equal(EventLogEntryType.Error, entries[1].EntryType);
            Assert.StartsWith("System.InvalidOperationException: broken", entries[1].Message);
            // The error entry's binary data is the deployment key as ASCII bytes; the reader test
            // builds its Binary filter from the same bytes in hex.
            Assert.Equal(new SystemEventLogger().GetDeploymentKey(), System.Text.Encoding.ASCII.GetString(entries[1].Data));
        }

        [Fact]
        public void AppDomainKeysNameTheApplication()
        {
            AppDomain.CurrentDomain.SetData("DeploymentKey", "Clinic");
            AppDomain.CurrentDomain.SetData("ProjectUniqueKey", "Linker");
            try
            {
                // The application name joins the deployment key and the project key with a dot.
                Assert.Equal("Clinic.Linker", new SystemEventLogger().GetApplicationName());
                Assert.Equal("Clinic", new SystemEventLogger().GetDeploymentKey());
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("DeploymentKey", null);
                AppDomain.CurrentDomain.SetData("ProjectUniqueKey", null);
            }
        }
    }

    public class ExportDataContractTests
    {
        [Fact]
        public void IntraopCaseRoundTripsWithPatientAndTables()
        {
            var billing = new DataTable("billingProcedures");
            billing.Columns.Add("code", typeof(string));
            billing.Columns.Add("units", typeof(int));
            billing.Rows.Add("99213", 2);
            var original = new IntraopCase
            {
                destination = "registry",
                cyvavikCaseId = Guid.NewGuid(),
                aimsCaseId = "A-17",
                aimsPatientAgeYears = 42.5m,
                cyvavikPatient = new IntraopPatient(),
                billingProcedures = billing,
            };

            var serializer = new DataContractSerializer(typeof(IntraopCase));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, original);
            // Rewind before reading; otherwise ReadObject would start at the end of the stream.
            stream.Position = 0;
            var copy = (IntraopCase)serializer.ReadObject(stream);

            Assert.Equal(original.cyvavikCaseId, copy.cyvavikCaseId);
            Assert.Equal("A-17", copy.aimsCaseId);
            Assert.Equal(42.5m, copy.aimsPatientAgeYears);
            // A nullable member that was never set comes back null.
            Assert.Null(copy.aimsPatientAgeMonths);
            Assert.NotNull(copy.cyvavikPatient);
            Assert.Equal("99213", copy.billingProcedures.Rows[0]["code"]);
            // Assert.Equal compares the boxed cell as an object, so this also checks that units
            // comes back as an int and not as a string.
            Assert.Equal(2, copy.billingProcedures.Rows[0]["units"]);
        }

        [Fact]
        public void MissingRequiredMemberIsRefused()
        {
            var xml = "<IntraopCase xmlns=\"https://www.case-registry.example/IntraopCase\"/>";
            var serializer = new DataContractSerializer(typeof(IntraopCase));
            // An empty element in the contract namespace lacks a required member, so ReadObject
            // throws instead of returning a partly filled case.
            Assert.Throws<SerializationException>(() => serializer.ReadObject(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))));
        }
    }

    public class BitFieldTests
    {
        [Fact]
        public void MergedAreasAreSetAndOthersNot()
        {
            var modularity = BitFieldHandler.merge(BitFieldHandler.merge(0, ModularityType.Billing), ModularityType.Outcomes);

            Assert.True(BitFieldHandler.isSet(modularity, ModularityType.Billing));
            Assert.True(BitFieldHandler.isSet(modularity, ModularityType.Outcomes));
            Assert.False(BitFieldHandler.isSet(modularity, ModularityType.Preop));
            // isSet with several flags needs all of them; Preop is missing, so Billing | Preop is
            // not set.
            Assert.False(BitFieldHandler.isSet(modularity, ModularityType.Billing | ModularityType.Preop));
            // merge with an int is a plain bitwise OR.
            Assert.Equal(modularity | (int)ModularityType.Preop, BitFieldHandler.merge(modularity, (int)ModularityType.Preop));
        }

        [Fact]
        public void AllBitCoversEveryArea()
        {
            var all = BitFieldHandler.merge(0, ModularityType.All);
            Assert.True(BitFieldHandler.isSet(all, ModularityType.Mortality));
            // All covers single areas and combinations alike.
            Assert.True(BitFieldHandler.isSet(all, ModularityType.Billing | ModularityType.Sites));
        }
    }
}
