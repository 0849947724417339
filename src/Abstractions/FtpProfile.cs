/*
 * Holds saved FTP connection settings in a record whose text form hides the password.
 */
using System.Text;

namespace CyteBex.Core.Abstractions;

public sealed record FtpProfile(
	Guid Id,
	string Name,
	string Host,
	int Port,
	string Username,
	string Password,
	bool UsePassiveMode)
{
	/// <summary>
	/// Takes the place of the record's default member printing, so ToString lists every property
	/// but writes asterisks for the password.
	/// </summary>
	private bool PrintMembers(StringBuilder builder)
	{
		builder.Append("Id = ").Append(Id);
		builder.Append(", Name = ").Append(Name);
		builder.Append(", Host = ").Append(Host);
		builder.Append(", Port = ").Append(Port);
		builder.Append(", Username = ").Append(Username);
		builder.Append(", Password = ***");
		builder.Append(", UsePassiveMode = ").Append(UsePassiveMode);
		return true;
	}
}
