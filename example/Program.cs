// Plays the installer's part (registering the agents through MelmetoRegistrar) and Exchange's part
// (creating the agents and raising their events for one message), and prints what came back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using FenteTra;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using ObreVan;

/// <summary>
/// Runs one message end to end: it points the registry at the install directory and registers the
/// agents through MelmetoRegistrar, then raises the SMTP receive events in protocol order and the
/// two routing events against a single MailItem. The MailItem is the shared state. It is built from
/// the .eml file and the sender, and it gains each recipient whose RCPT event was neither rejected
/// nor disconnected. Every later event gets that same MailItem. The routed event runs only if the
/// submitted event left the message undeleted, and the results are printed at the end.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // Needs the .eml path, the sender and at least one recipient; with fewer than three
        // arguments or a missing file it exits with 2 before the registry is touched.
        if (args.Length < 3 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <message.eml> <sender> <recipient>...");
            return 2;
        }

        // The installer: it writes the install directory, registers the agents and restarts the transport service.
        string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        // An existing MONO_REGISTRY_PATH is kept; otherwise Mono's emulated registry goes under
        // installDir/registry, and this has to happen before the key below is written.
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(installDir, "registry"));
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Melmeto Ltd\melmeTo"))
        {
            key.SetValue("ControlFilePath", installDir);
        }
        string replayDir = Path.Combine(installDir, "Replay");
        Directory.CreateDirectory(replayDir);
        Stubs.ExchangeServer.ReplayDirectoryPath = replayDir;

        MelmetoRegistrar registrar = new MelmetoRegistrar();
        registrar.RegisterAgentSmtp();
        Console.WriteLine("IsAgentRegisteredSmtp: {0} {1}", registrar.IsAgentRegisteredSmtp(), registrar.GetLastError());
        registrar.RegisterAgentRouting();
        Console.WriteLine("IsAgentRegisteredRouting: {0} {1}", registrar.IsAgentRegisteredRouting(), registrar.GetLastError());
        Console.WriteLine("RestartEdgeTransport: {0} {1}", registrar.RestartEdgeTransport(), registrar.GetLastError());

        // Exchange: one SMTP conversation from a loopback client, then the routing events.
        SmtpServer server = new SmtpServer();
        SmtpReceiveAgent smtp = new MelmetoSmtpAgentFactory().CreateAgent(server);
        RoutingAgent routing = new MelmetoRoutingAgentFactory().CreateAgent(server);
        SmtpSession session = new SmtpSession { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 40025) };
        MailItem item;
        using (FileStream content = File.OpenRead(args[0]))
        {
            item = new MailItem(content) { FromAddress = new RoutingAddress(args[1]) };
        }

        Raise<ReceiveCommandEventSource>("EHLO", s => smtp.OnEhloCommand?.Invoke(s, new EhloCommandEventArgs { SmtpSession = session, Domain = "client.example" }));
        Raise<ReceiveCommandEventSource>("MAIL FROM", s => smtp.OnMailCommand?.Invoke(s, new MailCommandEventArgs { SmtpSession = session, FromAddress = item.FromAddress }));
        foreach (string recipient in args.Skip(2))
        {
            ReceiveEventSource rcpt = Raise<ReceiveCommandEventSource>("RCPT TO " + recipient, s => smtp.OnRcptCommand?.Invoke(s, new RcptCommandEventArgs { SmtpSession = session, RecipientAddress = new RoutingAddress(recipient) }));
            // Only accepted recipients reach the MailItem: with recipients a and b where b's RCPT
            // is rejected, Recipients ends up holding just a.
            if (rcpt.Rejected == null && !rcpt.Disconnected)
            {
                item.Recipients.Add(new RoutingAddress(recipient));
            }
        }
        Raise<ReceiveCommandEventSource>("DATA", s => smtp.OnDataCommand?.Invoke(s, new DataCommandEventArgs { SmtpSession = session, MailItem = item }));
        Raise<ReceiveMessageEventSource>("end of data", s => smtp.OnEndOfData?.Invoke(s, new EndOfDataEventArgs { SmtpSession = session, MailItem = item }));
        Raise<DisconnectEventSource>("QUIT", s => smtp.OnDisconnect?.Invoke(s, new DisconnectEventArgs { SmtpSession = session }));

        SubmittedMessageEventSource submitted = new SubmittedMessageEventSource();
        // Routing handlers are called directly, and the wait on AsyncContext lets any asynchronous
        // work they started finish before the next event or the output reads the MailItem.
        if (routing.OnSubmittedMessage != null)
        {
            routing.OnSubmittedMessage(submitted, new QueuedMessageEventArgs(item));
            routing.AsyncContext.WaitForCompletion(60000);
        }
        RoutedMessageEventSource routed = new RoutedMessageEventSource();
        // A message deleted at submission never gets the routed event.
        if (!submitted.Deleted && routing.OnRoutedMessage != null)
        {
            routing.OnRoutedMessage(routed, new QueuedMessageEventArgs(item));
            routing.AsyncContext.WaitForCompletion(60000);
        }

        Console.WriteLine("deleted: {0}", submitted.Deleted || routed.Deleted);
        Console.WriteLine("recipients: {0}", string.Join(", ", item.Recipients.Select(r => r.Address.ToString())));
        string mime = new StreamReader(item.GetMimeReadStream()).ReadToEnd();
        Console.WriteLine("headers:");
        // Keeps everything before the first blank line plus the last header's CRLF, which TrimEnd
        // then drops: for "A: 1\r\n\r\nbody" IndexOf gives 4, so this is Substring(0, 6).
        Console.WriteLine(mime.Substring(0, mime.IndexOf("\r\n\r\n") + 2).TrimEnd());
        Console.WriteLine("replay directory {0}:", replayDir);
        foreach (string file in Directory.GetFiles(replayDir))
        {
            Console.WriteLine("  {0}", Path.GetFileName(file));
        }
        return 0;
    }

    /// <summary>
    /// Each command gets a fresh event source, so one verdict never carries into the next; a
    /// disconnect is reported ahead of a rejection, and a handler that isn't subscribed leaves the
    /// source reported as accepted.
    /// </summary>
    static T Raise<T>(string command, Action<T> raise) where T : ReceiveEventSource, new()
    {
        T source = new T();
        raise(source);
        Console.WriteLine("{0}: {1}", command, source.Disconnected ? "disconnected" : source.Rejected != null ? "rejected " + source.Rejected : "accepted");
        return source;
    }
}
