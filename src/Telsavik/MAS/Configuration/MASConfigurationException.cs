/*
 * Exception type whose constructors take the message as plain text or build it with string.Format,
 * each optionally wrapping an inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Telsavik.MAS.Configuration;

public class MASConfigurationException : Exception, ISerializable
{
    public MASConfigurationException()
    {
    }

    public MASConfigurationException(string message)
		: base(message)
	{
	}

	/// <summary>
	/// string.Format runs while the exception is built, so a placeholder with no matching argument,
	/// such as {1} with one arg, throws FormatException instead.
	/// </summary>
	public MASConfigurationException(string format, params object[] args)
		: base(string.Format(format, args))
	{
	}

	public MASConfigurationException(string message, Exception innerException)
		: base(message, innerException)
	{
	}

	public MASConfigurationException(string format, Exception innerException, params object[] args)
		: base(string.Format(format, args), innerException)
    {
    }

    protected MASConfigurationException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
	}
}
