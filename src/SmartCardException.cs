/*
 * Exception type that the native entry points catch on its own, returning -101 and showing the
 * smart card error dialog.
 */
using System;

public class SmartCardException : Exception
{
    public SmartCardException()
    {

    }

    public SmartCardException(string message) : base(message) { }

    public SmartCardException(string message, Exception inner) : base(message, inner) { }
}
