/*
 * Exercises the configuration store, settings dictionary, type lookup and method-invocation
 * logging helpers through xUnit facts. The configuration facts read and write sections of the
 * running test host's exe config, so they share that one file. They rely on a plugins section and
 * a FoundationGreeting app setting already being in it. The invocation facts route calls to Meter
 * and Journal through a logging proxy or a replay player, then compare the call strings those
 * classes collect.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using IxlaNo.Configuration;
using IxlaNo.Diagnostics;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shape that plugins sections deserialize into; Settings keeps its entries in list order,
    /// which the copy check depends on.
    /// </summary>
    public class PluginSettings
    {
        public string Factory { get; set; }
        public List<SettingKeyValue> Settings { get; set; }
    }

    /// <summary>
    /// Concrete section type that WriteSection needs in order to store a PluginSettings value; it
    /// adds nothing to its generic base.
    /// </summary>
    public class PluginSettingsSection : SerializableConfigurationSection<PluginSettings>
    {
    }

    public class PluginFactory
    {
    }

    /// <summary>
    /// Has only a private constructor, so TypeInfo.CreateInstance is expected to fail with
    /// MissingMethodException on it.
    /// </summary>
    public class HiddenFactory
    {
        private HiddenFactory()
        {
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void SerializableSectionsAreReadAndWrittenInTheExeConfig()
        {
            var store = ConfigurationStore.Instance;
            var plugins = store.GetSerializableSection<PluginSettings>("plugins");
            // The nameless overload is read with true, which, as the missing-section fact shows,
            // makes an absent section throw instead of returning null.
            Assert.Equal("tests.pluginFACTORY, Tests", store.GetSerializableSection<PluginSettings>(true).Factory);

            var settings = new SettingsDictionary(plugins.Settings);
            Assert.Equal("3", settings["Retries"]);
            Assert.True(settings.HasFlag("Enabled"));
            // The type name is looked up ignoring case.
            Assert.IsType<PluginFactory>(new TypeInfo(plugins.Factory).CreateInstance());

            // Appended last, so the copy's key order shows that entries survive a write and read
            // in list order.
            plugins.Settings.Add(new SettingKeyValue { Key = "Written", Value = "yes" });
            store.WriteSection<PluginSettingsSection, PluginSettings>("pluginsCopy", plugins);

            Assert.True(store.HasSection("pluginsCopy"));
            var copy = store.GetSerializableSection<PluginSettings>("pluginsCopy");
            Assert.Equal(new[] { "Retries", "Enabled", "Written" }, copy.Settings.Select(s => s.Key));
            // Checks that the written section reaches the exe config file on disk, not only the
            // in-memory store.
            Assert.Contains("<pluginsCopy>", File.ReadAllText(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath));
        }

        [Fact]
        public void SectionsInTheFileAreRewrittenAndRemoved()
        {
            var store = ConfigurationStore.Instance;
            store.WriteSection<PluginSettingsSection, PluginSettings>("pluginsLevel", new PluginSettings { Factory = "9" });
            // Writing the same name twice is expected to replace the section, so the later value
            // 10 is read back.
            store.WriteSection<PluginSettingsSection, PluginSettings>("pluginsLevel", new PluginSettings { Factory = "10" });
            Assert.Equal("10", store.GetSerializableSection<PluginSettings>("pluginsLevel").Factory);

            store.RemoveSection("pluginsLevel");
            Assert.False(store.HasSection("pluginsLevel"));
            Assert.Throws<ConfigurationErrorsException>(() => store.GetSerializableSection<PluginSettings>("pluginsLevel"));
        }

        [Fact]
        public void MissingSectionsThrowOrComeBackNull()
        {
            var store = ConfigurationStore.Instance;
            Assert.False(store.HasSection("absent"));
            // The named overload throws by default, and its message names both the section and the
            // requested type.
            var error = Assert.Throws<ConfigurationErrorsException>(() => store.GetSerializableSection<PluginSettings>("absent"));
            Assert.Contains("'absent' of type PluginSettings", error.Message);
            // Passing false turns the same miss into a null result.
            Assert.Null(store.GetSerializableSection<PluginSettings>("absent", false));

            error = Assert.Throws<ConfigurationErrorsException>(() => store.GetSerializableSection<Parcel>(true));
            Assert.Contains("'Parcel'", error.Message);
            Assert.Null(store.GetSerializableSection<Parcel>(false));
        }

        [Fact]
        public void AppSettingsAreReadAndWritten()
        {
            var appSettings = ConfigurationStore.Instance.AppSettings;
            Assert.Equal("hello", appSettings["FoundationGreeting"]);
            string value;
            Assert.False(appSettings.TryGet("FoundationMissing", out value));
            Assert.Null(appSettings["FoundationMissing"]);

            appSettings["FoundationWritten"] = "one";
            appSettings["FoundationWritten"] = "two";
            Assert.True(appSettings.TryGet("FoundationWritten", out value));
            Assert.Equal("two", value);
        }

        [Fact]
        public void SettingsFollowTheirLookupAndEqualityRules()
        {
            var settings = new SettingsDictionary(new[] { new SettingKeyValue { Key = "Mode", Value = "x" } });
            // Key lookup is case-sensitive, and a missing key throws ConfigurationException rather
            // than returning null, unlike Equals below, which ignores case.
            Assert.Throws<ConfigurationException>(() => settings["mode"]);
            Assert.False(settings.HasFlag("Missing"));
            // HasFlag gives false for a missing key but throws FormatException when the stored
            // value cannot be parsed, as with x.
            Assert.Throws<FormatException>(() => settings.HasFlag("Mode"));
            // Duplicate keys are rejected when the dictionary is built.
            Assert.Throws<ArgumentException>(() => new SettingsDictionary(new[] { new SettingKeyValue { Key = "a" }, new SettingKeyValue { Key = "a" } }));

            // Equal settings (case and blanks aside) hash alike, so sets collapse them.
            var upper = new SettingKeyValue { Key = "Mode", Value = "FAST" };
            var lower = new SettingKeyValue { Key = "mode", Value = "fast" };
            var blank = new SettingKeyValue { Key = "Mode", Value = " " };
            Assert.True(upper.Equals(lower));
            Assert.True(blank.Equals(new SettingKeyValue { Key = "Mode" }));
            // Of the four entries, upper and lower match ignoring case, and blank matches MODE
            // with no value because a blank value counts as absent. That leaves 2 distinct groups.
            Assert.Equal(2, new[] { upper, lower, blank, new SettingKeyValue { Key = "MODE" } }.Distinct().Count());
            // Equals returns false for null or for another type instead of throwing.
            Assert.False(upper.Equals(null));
            Assert.False(upper.Equals("Mode"));
        }

        [Fact]
        public void TypeInfoUsesPublicConstructorsOnly()
        {
            // A type name with no assembly part throws IndexOutOfRangeException when the TypeInfo
            // is constructed.
            Assert.Throws<IndexOutOfRangeException>(() => new TypeInfo("Tests.PluginFactory"));
            Assert.Throws<MissingMethodException>(() => new TypeInfo("Tests.HiddenFactory, Tests").CreateInstance());
        }
    }

    public class Reading
    {
        public string Name { get; set; }
        public decimal Value { get; set; }
    }

    public interface IMeter
    {
        void Record(Reading reading, string note);
        int Sum(int[] values);
        void Fail();
    }

    /// <summary>
    /// Adds each call to Calls as a string, so a replay on a fresh Meter can be compared entry by
    /// entry with the original.
    /// </summary>
    public class Meter : IMeter
    {
        public readonly List<string> Calls = new List<string>();

        public void Record(Reading reading, string note)
        {
            // The 1 ms sleep gives Record a measurable duration, which the latency assertion uses
            // as a lower bound.
            Thread.Sleep(1);
            // A null note is written as <null>, so a replay must pass null back, not an empty
            // string, to produce the same entry.
            Calls.Add(string.Format("Record {0} {1} {2}", reading.Name, reading.Value, note ?? "<null>"));
        }

        public int Sum(int[] values)
        {
            Calls.Add("Sum " + string.Join(",", values));
            return values.Sum();
        }

        public void Fail()
        {
            // Adds its entry before throwing, so failed calls still appear in Calls during replay
            // and timing.
            Calls.Add("Fail");
            throw new InvalidOperationException("meter broken");
        }
    }

    public interface IJournal
    {
        void Log(object entry);
        void Log(string entry);
        void Log(int entry);
    }

    /// <summary>
    /// Each overload writes its own tag, letting the playback fact see which overload was picked.
    /// </summary>
    public class Journal : IJournal
    {
        public readonly List<string> Calls = new List<string>();
        public void Log(object entry) { Calls.Add("object"); }
        public void Log(string entry) { Calls.Add("string"); }
        public void Log(int entry) { Calls.Add("int"); }
    }

    public class InvocationLogTests
    {
        [Fact]
        public void PlaybackCallsTheRecordedOverload()
        {
            // Logs three one-argument Log calls; the double 2.5 matches no specific overload, so
            // Log(object) is the one expected for it.
            var log = new MethodInvocationCollection(new object[] { "text", 5, 2.5 }.Select(a => new MethodInvocation { MethodName = "Log", Parameters = { new MethodParameter { Item = a } } }));
            var journal = new Journal();
            new InvocationLogPlayer<IJournal>().Playback(journal, log);
            Assert.Equal(new[] { "string", "int", "object" }, journal.Calls);
        }

        [Fact]
        public void CallsAreRecordedToXmlReplayedAndTimed()
        {
            // A fresh file name per run keeps this log apart from any other run's.
            var path = Path.Combine(Path.GetTempPath(), "invocations-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var original = new Meter();
                // The proxy forwards each call to original and appends it to the XML log at path.
                var proxy = new InvocationLoggingProxyFactory<IMeter>(original, new LoggingInvocationListener<IMeter>(path)).GetProxy();
                proxy.Record(new Reading { Name = "flow", Value = 1.5m }, null);
                Assert.Equal(3, proxy.Sum(new[] { 1, 2 }));
                // The exception passes through the proxy unchanged, and the call is still logged,
                // as the read-back below shows.
                Assert.Equal("meter broken", Assert.Throws<InvalidOperationException>(() => proxy.Fail()).Message);

                var log = new InvocationLogSerializer<IMeter>(path).ReadAll();
                Assert.Equal(new[] { "Record", "Sum", "Fail" }, log.Select(m => m.MethodName));
                // The int[] argument to Sum is flagged ArrayAsList in the log.
                Assert.True(log[1].Parameters[0].ArrayAsList);

                var replayed = new Meter();
                new InvocationLogPlayer<IMeter>().Playback(replayed, log);
                // Replay must rebuild the same arguments, including the null note, to give
                // identical call strings.
                Assert.Equal(original.Calls, replayed.Calls);

                var tester = new InvocationPerformanceTester<IMeter> { InstanceToTest = new Meter() };
                tester.InvocationLogs.Add(log);
                var latency = tester.TestLatency(3);
                Assert.True(latency.MinDuration >= TimeSpan.FromMilliseconds(1));
                Assert.True(latency.MinDuration <= latency.AverageDuration && latency.AverageDuration <= latency.MaxDuration);
                Assert.True(tester.TestBandwidth(2) > 0);
                // Three latency runs plus two bandwidth runs make 5 playbacks of the 3-call log,
                // which gives 15 entries.
                Assert.Equal(5 * 3, ((Meter)tester.InstanceToTest).Calls.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PerformanceTesterNeedsAnInstanceAndALog()
        {
            var tester = new InvocationPerformanceTester<IMeter>();
            tester.InvocationLogs.Add(new MethodInvocationCollection());
            // Without an instance the tester fails first, even though a log is present.
            Assert.Equal("Must specify InstanceToTest.", Assert.Throws<InvalidOperationException>(() => tester.TestLatency(1)).Message);

            tester = new InvocationPerformanceTester<IMeter> { InstanceToTest = new Meter() };
            // With an instance but no log, it fails on the missing log instead.
            Assert.Equal("Must add at least one InvocationLog to test.", Assert.Throws<InvalidOperationException>(() => tester.TestBandwidth(1)).Message);
        }
    }
}
