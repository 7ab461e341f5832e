/*
 * Exception type that carries only a message, which it passes to the base exception.
 */
using System;

namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class OptimizationException : System.Exception
    {
        public OptimizationException(string message)
            : base(message)
        {
        }
    }
}
