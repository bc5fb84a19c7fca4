/*
 * Starts a local web server on the given port and loads an API add-in into a host seeded with one
 * CRM add-in, one record type and two record actions. It then waits for Ctrl+C, unloads the add-in
 * and disposes the server.
 */
using System;
using System.Threading.Tasks;
using Addin.Api;
using UC.AddinHost;
using UC.Common.Extensibility.WebServer;
using UC.Common.Graphics.Primitives;
using UC.Domain;
using UC.Domain.Blobs;
using UC.Domain.Models;

public static class Example
{
    public static async Task Main(string[] args)
    {
        // The first argument sets the port, or 8080 if there are no arguments; int.Parse throws on
        // non-numeric text.
        int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        var (_, server, addin) = await Start(port);
        Console.WriteLine($"The API add-in listens on http://localhost:{port}/api/ (Ctrl+C stops)");

        var stopped = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination lets control return past the await so the
            // shutdown steps run.
            e.Cancel = true;
            // TrySetResult keeps a second Ctrl+C press from throwing.
            stopped.TrySetResult();
        };
        await stopped.Task;

        await addin.Unload();
        server.Dispose();
    }

    public static async Task<(StandInHost Host, LocalhostWebServer Server, ApiAddin Addin)> Start(int port)
    {
        var host = new StandInHost();
        host.CrmAddinList.Add(new CrmAddinModel("addressbook", "Address book", new CrmAddinTypeModel("UC.Crm.AddressBook")));
        host.RecordTypes.Add(new CrmRecordTypeModel("contact", "Contact", "addressbook"));
        host.RecordActions.Add(new CrmAddinActionModel { Id = "open", Name = "Open", ImageSet = new ImageSet { [new UcSizeF(16, 16)] = new byte[] { 1 }, [new UcSizeF(32, 32)] = new byte[] { 2, 2 } } });
        host.RecordActions.Add(new CrmAddinActionModel { Id = "log", Name = "Log call", IsActivity = true });

        var server = new LocalhostWebServer(port);
        server.Start();

        var addin = new HostedApiAddin(host, server);
        // Loading passes a JSON settings string with Enabled set to true.
        await host.Load(addin, "{\"Enabled\":true}");
        return (host, server, addin);
    }
}
