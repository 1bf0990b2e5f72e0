/*
 * Exception subclass that adds only a constructor taking a message, which it passes to Exception.
 */
using System;

public class PokiException : Exception
{
    public PokiException(string message) : base(message)
    {
    }
}
