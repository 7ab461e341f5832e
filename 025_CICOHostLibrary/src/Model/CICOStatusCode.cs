using System.Runtime.Serialization;

namespace CICOHostLibrary.Model
{
    /// <summary>
    /// Outcome code carried in every Response; the values are the ones the connector's proxy knows.
    /// </summary>
    [DataContract]
    public enum CICOStatusCode
    {
        [EnumMember]
        Success = 0,
        [EnumMember]
        GeneralFailure = 1,
        [EnumMember]
        DirectoryMissing = 2,
        [EnumMember]
        EmptyParameterPassed = 3,
        [EnumMember]
        LockedByDifferentUser = 4,
    }
}
