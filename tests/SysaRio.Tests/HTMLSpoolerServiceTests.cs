/*
 * Integration tests that start the spooler service in-process, call it over a WCF basic HTTP
 * channel and check what it leaves on disk. Each test gets a new caller Guid, a temporary folder
 * of HTML pages and that caller's image folder under Images, next to the service assembly. The
 * constructor starts the service, and Dispose stops it unless a test already did, then deletes
 * both folders. Pages are queued as file URIs, and WaitUntilDone polls the waiting count until the
 * queue drains. Some tests swap PATH to control which converter the service finds.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using WcfHTMLSpooler;
using Xunit;

namespace SysaRio.Tests
{
    public class HTMLSpoolerServiceTests : IDisposable
    {
        // Starts and stops the real service as mono-service does
        class Service : HTMLSpoolerService
        {
            /// <summary>
            /// OnStart and OnStop are protected, so this subclass exposes them for the tests, and
            /// OnStart gets null arguments.
            /// </summary>
            public void CallOnStart() { OnStart(null); }
            public void CallOnStop() { OnStop(); }
        }

        readonly Service service = new Service();
        readonly IHTMLSpooler client;
        readonly Guid caller = Guid.NewGuid();
        /// <summary>
        /// CodeBase is a file URI, so it is turned into a local path before its directory is taken.
        /// </summary>
        readonly string images = Path.Combine(Path.GetDirectoryName(new Uri(typeof(HTMLSpoolerService).Assembly.CodeBase).LocalPath), "Images");
        /// <summary>
        /// Only pages is set here, to a unique temp folder; folder is set in the constructor
        /// because it depends on caller.
        /// </summary>
        readonly string folder, pages = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        bool stopped;

        public HTMLSpoolerServiceTests()
        {
            folder = Path.Combine(images, caller.ToString());
            Directory.CreateDirectory(pages);
            service.CallOnStart();
            var services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            // A default BasicHttpBinding is used, so the service's endpoint must use a matching
            // binding for calls to succeed.
            client = new ChannelFactory<IHTMLSpooler>(new BasicHttpBinding(), new EndpointAddress(services.Services[0].Endpoints[0].Address)).CreateChannel();
        }

        public void Dispose()
        {
            // The test that stops the service itself sets stopped, so OnStop is not called twice.
            if (!stopped) service.CallOnStop();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Delete(pages, true);
        }

        string Page(string text)
        {
            string path = Path.Combine(pages, text + ".html");
            File.WriteAllText(path, "<html><body>" + text + "</body></html>");
            // The text is both file name and body: "one" gives one.html containing
            // <html><body>one</body></html>, returned as a file URI.
            return new Uri(path).AbsoluteUri;
        }

        void WaitUntilDone()
        {
            // Polls at most 60 times, 500 ms apart (about 30 seconds), and the assertion then
            // fails if items are still waiting.
            for (int x = 0; x < 60 && client.GetWaitingCount(caller) > 0; x++) Thread.Sleep(500);
            Assert.Equal(0, client.GetWaitingCount(caller));
        }

        // The converter is looked up on PATH, so a test can point it elsewhere for a while
        void WithPath(string path, Action action)
        {
            string old = Environment.GetEnvironmentVariable("PATH");
            // The finally puts the old PATH back even if the action throws, so later tests see the
            // usual PATH.
            Environment.SetEnvironmentVariable("PATH", path);
            try { action(); }
            finally { Environment.SetEnvironmentVariable("PATH", old); }
        }

        [Fact]
        public void AddItemConvertsEachPageIntoTheCallersFolder()
        {
            client.AddItem(caller, Page("one"), "a.jpg");
            client.AddItem(caller, Page("two"), "b.jpg");
            Assert.Equal(2, client.GetWaitingCount(caller));
            // A fresh Guid sees nothing, so counts are kept per caller.
            Assert.Equal(0, client.GetWaitingCount(Guid.NewGuid()));
            WaitUntilDone();
            // The result is sorted because the test does not rely on the order of ready items.
            Assert.Equal(new[] { Path.Combine(folder, "a.jpg"), Path.Combine(folder, "b.jpg") }, client.GetReadyItems(caller).OrderBy(f => f));
        }

        [Fact]
        public void AConverterThatWritesMuchOutputStillFinishes()
        {
            string converter = Path.Combine(pages, "LorlevoHTMLConverter.exe");
            // A shell script with the converter's name writes 200000 bytes to standard output and
            // 200000 bytes to standard error, and the job is still expected to leave the queue.
            File.WriteAllText(converter, "#!/bin/sh\nhead -c 200000 /dev/zero\nhead -c 200000 /dev/zero >&2\n");
            // This needs a Unix-like system with sh, head and chmod.
            Process.Start("chmod", "+x " + converter).WaitForExit();
            WithPath(pages + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), () =>
            {
                client.AddItem(caller, Page("one"), "a.jpg");
                // The sleep keeps the changed PATH in place while the service picks up the item.
                Thread.Sleep(1500);
            });
            WaitUntilDone();
        }

        [Fact]
        public void DeleteItemRemovesAReadyImage()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.jpg"), "");
            File.WriteAllText(Path.Combine(folder, "b.jpg"), "");
            client.DeleteItem(caller, "a.jpg");
            Assert.Equal(new[] { Path.Combine(folder, "b.jpg") }, client.GetReadyItems(caller));
        }

        [Fact]
        public void OnStopEndsARunningConversion()
        {
            // PATH holds only the pages folder, which has no converter, so the first item cannot
            // start one.
            WithPath(pages, () =>
            {
                client.AddItem(caller, Page("one"), "not-started.jpg");
                Thread.Sleep(1500);
            });
            client.AddItem(caller, Page("one"), "a.jpg");
            Thread.Sleep(1500);
            // The test expects no a.jpg even 6 s after stopping, so OnStop must end the conversion
            // rather than let it complete.
            service.CallOnStop();
            stopped = true;
            Thread.Sleep(6000);
            Assert.False(File.Exists(Path.Combine(folder, "a.jpg")));
        }

        [Fact]
        public void NamesOutsideTheCallersFolderAreRefused()
        {
            // The file sits in Images, one level above the caller's folder, which is where a ../
            // name leads.
            string outside = Path.Combine(images, caller + ".jpg");
            File.WriteAllText(outside, "");
            client.AddItem(caller, Page("one"), "../" + caller + "-new.jpg");
            Assert.Equal(0, client.GetWaitingCount(caller));
            client.DeleteItem(caller, "../" + caller + ".jpg");
            Assert.True(File.Exists(outside));
            File.Delete(outside);
        }

        [Fact]
        public void APageThatCannotBeFetchedLeavesNoImageAndLeavesTheQueue()
        {
            // missing.html is never written, so the fetch fails, and the stub converter exits with
            // code 1 without writing an image.
            client.AddItem(caller, new Uri(Path.Combine(pages, "missing.html")).AbsoluteUri, "a.jpg");
            Assert.Equal(1, client.GetWaitingCount(caller));
            WaitUntilDone();
            Assert.Empty(client.GetReadyItems(caller));
        }

        [Fact]
        public void GetReadyItemsForACallerWithNoFolderIsEmpty()
        {
            Assert.Empty(client.GetReadyItems(caller));
        }

        [Fact]
        public void TheTimerDeletesImagesThreeDaysOld()
        {
            Directory.CreateDirectory(folder);
            string old = Path.Combine(folder, "old.jpg"), recent = Path.Combine(folder, "new.jpg");
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            // Both times are moved back three days, so the file counts as old whichever timestamp
            // the cleanup checks.
            File.SetCreationTime(old, DateTime.Now.AddDays(-3));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
            // The service's timer is expected to run within this pause.
            Thread.Sleep(1500);
            Assert.Equal(new[] { recent }, client.GetReadyItems(caller));
        }
    }

    public class HTMLSpoolerTests
    {
        [Fact]
        public void WithNoHandlerAssignedItThrows()
        {
            // A spooler constructed directly, without the service setting it up, is expected to
            // throw ApplicationException from both queries.
            var spooler = new HTMLSpooler();
            Assert.Throws<ApplicationException>(() => spooler.GetWaitingCount(Guid.NewGuid()));
            Assert.Throws<ApplicationException>(() => spooler.GetReadyItems(Guid.NewGuid()));
        }
    }
}
