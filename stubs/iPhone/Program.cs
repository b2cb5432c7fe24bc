// Stand-in for the iPhone, as a program: it serves the phone's Bluetooth MAP and PBAP (ObexServer.cs) on a
// loopback port, over the store a person fills from this command line or by editing it (Store.cs).
namespace IPhoneStandIn;

internal static class Program
{
    private const string Usage =
        "usage: iPhone.exe serve --port N           serve MAP and PBAP on 127.0.0.1:N (Pelravia: PELRAVIA_IPHONE=localhost:N)\n" +
        "       iPhone.exe text <from> \"<name>\" \"<text>\"   put a received text in the inbox\n" +
        "       iPhone.exe sent                     print the texts Pelravia sent\n" +
        "       iPhone.exe contact \"<name>\" <number>  add a contact (or a number to one)\n" +
        "The store is PELRAVIA_IPHONE_STORE, else ~/.iphone-standin/store.json.";

    private static int Main(string[] args)
    {
        var path = Store.PathFromSetting();
        switch (args)
        {
            case ["serve", "--port", var p] when int.TryParse(p, out int port):
                var server = new ObexServer(port, path, line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line));
                Store.Load(path);
                Console.WriteLine($"iPhone stand-in: MAP and PBAP on 127.0.0.1:{server.Port}, store {path}");
                server.RunAsync(CancellationToken.None).Wait();
                return 0;
            case ["text", var from, var name, var text]:
            {
                using var held = Store.Hold(path);
                var store = Store.Load(path);
                Console.WriteLine(store.AddText(from, name, text));
                store.Save(path);
                return 0;
            }
            case ["sent"]:
                foreach (var s in Store.Load(path).Outbox)
                    Console.WriteLine($"{s.Time}  to {s.To}: {s.Text}");
                return 0;
            case ["contact", var name, var number]:
            {
                using var held = Store.Hold(path);
                var store = Store.Load(path);
                var contact = store.Contacts.FirstOrDefault(c => c.Name == name);
                if (contact is null) store.Contacts.Add(contact = new Contact { Name = name });
                contact.Phones.Add(number);
                store.Save(path);
                return 0;
            }
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }
}
