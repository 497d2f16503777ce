using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HTTP2GA.Tests
{
    public class AnalyticsTests : IClassFixture<Collector>
    {
        // The domain hash of Host, computed apart from the code.
        const string Host = "www.app-site.example", HostHash = "84010015";
        readonly Collector collector;

        public AnalyticsTests(Collector collector) => this.collector = collector;

        [Fact]
        public void ProgramSendsOneHitForThreeArguments()
        {
            // A user GUID in its usual braced form.
            string user = Guid.NewGuid().ToString("B");
            var (code, _) = Run(collector.Url, "A", "B", user);
            Assert.Equal(0, code);
            // The user follows the domain hash and a dot in __utmv, which makes this search hit
            // only this run.
            string hit = collector.Hit("." + user);
            Assert.Contains("utme=8(1!A)9(1!B)&", hit);
            Assert.Contains("__utmv=" + HostHash + "." + user + ";", hit);
            Assert.Contains("utmhn=" + Host + "&", hit);
            Assert.Contains("utmac=UA-XXXXXXXX-X&", hit);
            // Exactly one hit means the program sent once.
            Assert.Single(collector.Lines, l => l.Contains(user));
        }

        [Fact]
        public void ProgramWithAnotherArgumentCountSendsAndPrintsNothing()
        {
            string marker = Guid.NewGuid().ToString("N");
            var (code, output) = Run(collector.Url, "A", marker);
            Assert.Equal(0, code);
            Assert.Equal("", output);
            Assert.Null(collector.Hit(marker, 2));
        }

        [Fact]
        public void NewGeneratorKeepsEventTextAndPositionForOtherTypeAndPosition()
        {
            var ga = new Analytics();
            // Type 2 and position 3 give fixed event texts, so the app text "Ignored" never
            // appears in the hit; the next call with other values carries "Next".
            string first = Send(ga, "Ignored", 2, Host, 3);
            Assert.Contains("utme=8(2!AlririoExplorer)9(2!First Time Launch)&", first);
            Assert.Contains("__utmv=" + HostHash + ".Your Apps;", first);
            string next = Send(ga, "Next", 5, Host, 7);
            Assert.Contains("utme=8(5!AlririoExplorer)9(5!Next)&", next);
            Assert.Contains("__utmv=" + HostHash + ".Your Apps;", next);
        }

        // Expected hashes computed apart from the code, from each character's code.
        [Theory]
        [InlineData(Host, HostHash)]
        [InlineData("bücher.example", "45491447")]
        public void DomainHashReadsEachCharactersCode(string host, string hash)
        {
            string hit = Send(new Analytics(), "App", 1, host, 2);
            Assert.Contains("utmhn=" + host + "&", hit);
            Assert.Contains("__utma=" + hash + ".", hit);
            Assert.Contains("__utmz=" + hash + ".", hit);
            Assert.Contains("__utmv=" + hash + ".Upper Panel;", hit);
        }

        [Theory]
        [InlineData("ar-SA")]
        [InlineData("th-TH")]
        public void CookieTimesAreSecondsSince1970UnderOtherCalendars(string name)
        {
            string user = Guid.NewGuid().ToString("N");
            // The culture is restored in finally so a failed call cannot leave another calendar in
            // place for later tests.
            CultureInfo saved = CultureInfo.CurrentCulture;
            long before = SecondsSince1970();
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try { new Analytics().ALUGAReport("A", "B", user, 1, Host, "UA-XXXXXXXX-X"); }
            finally { CultureInfo.CurrentCulture = saved; }
            long after = SecondsSince1970();
            string hit = collector.Hit("." + user);
            Assert.Contains("utmul=" + name + "&", hit);
            // This captures the three __utma times and the __utmz time, each of which must fall
            // between before and after.
            Match times = Regex.Match(hit, @"__utma=\d+\.\d+\.(\d+)\.(\d+)\.(\d+)\.1;\+__utmz=\d+\.(\d+)\.");
            Assert.True(times.Success, hit);
            foreach (Group time in times.Groups.Cast<Group>().Skip(1))
                Assert.InRange(long.Parse(time.Value), before, after);
        }

        [Fact]
        public void UnreachableCollectorIsPrintedAndProgramExitsZero()
        {
            // Nothing listens on a free port, so the request fails, yet the program is expected to
            // print the exception and still exit 0.
            var (code, output) = Run("http://127.0.0.1:" + Collector.FreePort(), "A", "B", "C");
            Assert.Equal(0, code);
            Assert.Contains("System.Net.WebException", output);
        }

        string Send(Analytics ga, string app, int type, string host, int position)
        {
            // A fresh account per call lets Hit pick out this call's hit, since the collector is
            // shared by every test in the class.
            string account = "UA-" + Guid.NewGuid().ToString("N");
            ga.NewGenerator(app, type, host, account, position);
            return collector.Hit("utmac=" + account + "&");
        }

        static long SecondsSince1970() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

        // Runs the program as its own process, with http_proxy set to proxy.
        static (int, string) Run(string proxy, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Analytics).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["http_proxy"] = proxy;
            using Process program = Process.Start(start);
            // Stdout and stderr are joined, so an exception printed to either is found.
            string output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
            program.WaitForExit();
            return (program.ExitCode, output);
        }
    }
}
