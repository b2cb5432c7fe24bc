/*
 * Five kinds of link: URL, email, phone, address and date.
 */
namespace Pelravia;

enum LinkKind { Url, Email, Phone, Address, Date }
