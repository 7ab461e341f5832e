namespace StorageCenter.EncryptionLibrary
{
    /// <summary>
    ///     An object which offers a signing and verification methodology that uses a shared secret rather than a
    ///     private/public key combination.
    /// </summary>
    public interface IParameterHash
    {
        /// <summary>
        /// Computes the Message Authentication signature of a provided message, including all parameters as part of the
        /// message.
        /// </summary>
        /// <param name="sharedSecret">A server-specific shared secret used to sign each request with its Message Authentication Code.</param>
        /// <param name="parameters">The message to be signed.</param>
        /// <returns>The string representation of the Message Authentication code for the provided request.</returns>
        string Generate(string sharedSecret, params string[] parameters);

        /// <summary>
        /// Determines whether the provided shared secret generates a signature that deterministically matches the provided
        /// signature.
        /// </summary>
        /// <param name="authToken">An inbound authentication token that has been computed by the client.</param>
        /// <param name="sharedSecret">A server-specific shared secret used to sign each request with its Message Authentication Code.</param>
        /// <param name="parameters">Any inbound parameters that have been received against a protected endpoint.</param>
        /// <returns>TRUE if the provided signature represents a Client that has knowledge of the shared secret; FALSE otherwise.</returns>
        bool Verify(string authToken, string sharedSecret, params string[] parameters);
    }
}
