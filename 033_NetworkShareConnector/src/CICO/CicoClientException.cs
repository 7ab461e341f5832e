/*
 * Defines a sealed, serializable exception type whose only constructor takes a message and passes
 * it to the base Exception.
 */
using System;
using AutoMapper;
using CICOHostLibrary.Model;
using NetworkShareConnector.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

namespace NetworkShareConnector.CICO
{
    [Serializable]
    public sealed class CicoClientException : Exception
    {
        public CicoClientException(string message) : base(message)
        {
        }
    }
}
