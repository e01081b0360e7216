/*
 * Checks where TcpWorks raises events. A component created while
 * TcpSettings.SynchronizationContext is set, or while the creating thread has a current context,
 * posts its events to that context when MarshalEventsToUIThread is on, and raises them inline when
 * it is off. The second test runs blocking calls on a simulated UI thread and expects them to
 * return.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace TcpWorks.Tests;

public class SettingsTests
{
    /// <summary>Holds posted callbacks until the test runs them.</summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public readonly Queue<Action> Posted = new();
        /// <summary>
        /// Post only queues the callback, so the queue count shows how many events were posted
        /// instead of raised.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Posted.Enqueue(() => d(state));
    }

    [Fact]
    public void Events_ArePostedWhenMarshalling_AndInlineWhenNot()
    {
        var context = new QueueContext();
        var saved = SynchronizationContext.Current;
        try
        {
            TcpSettings.MarshalEventsToUIThread = true;
            TcpSettings.SynchronizationContext = context;
            // The first manager sees the context only through TcpSettings, the second only as the
            // thread's current context; both are cleared straight after creation, so posting later
            // shows that each kept the context it saw when it was made.
            using var fromSettings = new TcpCertMgr();
            TcpSettings.SynchronizationContext = null;
            SynchronizationContext.SetSynchronizationContext(context);
            using var fromCreator = new TcpCertMgr();
            SynchronizationContext.SetSynchronizationContext(null);

            int raised = 0;
            fromSettings.OnError += (s, e) => raised++;
            fromCreator.OnError += (s, e) => raised++;
            fromSettings.ExportCertificate();
            fromCreator.ExportCertificate();
            // Each call is expected to raise OnError; with marshalling on, both are queued and
            // neither handler has run yet.
            Assert.Equal((0, 2), (raised, context.Posted.Count));
            while (context.Posted.Count > 0) context.Posted.Dequeue()();
            Assert.Equal(2, raised);

            // With marshalling off, the same component raises inline even though it still holds
            // the context: 3 raised, nothing queued.
            TcpSettings.MarshalEventsToUIThread = false;
            fromSettings.ExportCertificate();
            Assert.Equal((3, 0), (raised, context.Posted.Count));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(saved);
            TcpSettings.SynchronizationContext = null;
            TcpSettings.MarshalEventsToUIThread = false;
        }
    }

    [Fact]
    public void OnUIThread_SyncGetAndPingReturn_AndOpenRequestRefusalHolds()
    {
        var ui = new UIThreadContext();
        TcpSettings.SynchronizationContext = ui;
        TcpSettings.MarshalEventsToUIThread = true;
        try
        {
            using var done = new ManualResetEventSlim();
            ui.Post(_ =>
            {
                // Nothing listens on the free port; the test needs only that Get and Ping return
                // on the UI thread instead of blocking it.
                new TcpHTTP().Get($"http://127.0.0.1:{TestUtil.FreePort()}/");
                new TcpIPInfo().Ping("127.0.0.1");
                done.Set();
            }, null);
            Assert.True(done.Wait(10000));

            using var server = new TcpWSServer { LocalHost = "127.0.0.1", LocalPort = TestUtil.FreePort() };
            // A refusal set inside the open-request handler must still take effect while events
            // are marshalled, so the handshake gets 403.
            server.OnWebSocketOpenRequest += (s, e) => e.StatusCode = 403;
            server.StartListening();
            using var client = new WsClient(server.LocalPort);
            Assert.StartsWith("HTTP/1.1 403", client.Handshake());
        }
        finally
        {
            TcpSettings.SynchronizationContext = null;
            TcpSettings.MarshalEventsToUIThread = false;
        }
    }
}
