namespace Pelravia;

interface IPhoneLink : IAsyncDisposable
{
	string Name { get; }
	Task<List<IncomingText>> PollAsync();
	Task SendAsync(string to, string text);
	Task<Shared.PhoneBook> ReadContactsAsync();
}
