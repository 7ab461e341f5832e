/*
 * Exception type that carries only a message and no extra data.
 */
using System;

namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class OptimizationException : Exception
    {
        public OptimizationException(string message) : base(message)
        {
        }
    } // Class OptimizationException
}
