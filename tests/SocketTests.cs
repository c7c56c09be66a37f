using System;
using System.Threading;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using Xunit;

public class SocketTests
{
    [Fact]
    public void BrowserMessagesReachTheRegisteredServices()
    {
        var registry = new ServiceRegistry();
        new Plugins.Socket.PluginRegistrator(registry);
        var retriever = registry.GetAll<IDocumentRetreiver>()[0];
        var status = registry.GetAll<IApplicationStatusProvider>()[0];

        using (var client = new WebSocket("ws://127.0.0.1:8754/"))
        {
            client.Connect();
            // Gives the connection a moment before sending.
            Thread.Sleep(200);
            client.Send("{\"ProcessId\":4242,\"Url\":\"https://example.org/page?q=1\",\"Title\":\"Page\"}");
            client.Send("{\"ProcessName\":\"TestBrowser\",\"DocumentType\":\"File\",\"Document\":\"/home/u/report.txt\",\"IsPrivate\":true}");
            client.Send("{\"ProcessName\":\"Firefox\",\"Url\":\"https://mozilla.example/\"}");
            // Waits up to 5000 ms for the last message, looked up in lower case. The assertions
            // below assume the two earlier messages were handled by then.
            SpinWait.SpinUntil(() => retriever.GetDocument(new ApplicationInfo { ProcessName = "firefox" }) != null, 5000);
        }

        // The process name matches nothing that was sent, so this checks lookup by process id
        // 4242.
        var byId = retriever.GetDocument(new ApplicationInfo { ProcessName = "other", ProcessId = 4242 });
        Assert.Equal("https://example.org/page?q=1", byId.DocumentName);
        Assert.Equal("example.org", byId.DocumentGroupName);
        Assert.Equal("URL", byId.DocumentType);

        var byName = retriever.GetDocument(new ApplicationInfo { ProcessName = "testbrowser", ProcessId = 1 });
        Assert.Equal("report.txt", byName.DocumentGroupName);
        Assert.Equal(ApplicationStatus.Private, status.GetApplicationStatus(new ActiveProcess { ProcessName = "TESTBROWSER", ProcessId = 1 }, IntPtr.Zero));
        Assert.Equal(ApplicationStatus.Open, status.GetApplicationStatus(new ActiveProcess { ProcessName = "other", ProcessId = 4242 }, IntPtr.Zero));
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "unknown", ProcessId = 2 }));
        // This bridge process name is expected to resolve to the document sent for Firefox.
        var bridge = retriever.GetDocument(new ApplicationInfo { ProcessName = "Microsoft.ManicTime.Bridge.Firefox", ProcessId = 3 });
        Assert.Equal("mozilla.example", bridge.DocumentGroupName);
    }
}
