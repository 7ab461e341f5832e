// The two enums ApiHelper/ApiUtils/ApiError use; joined from 006's ApiCommon/ErrorInfo.cs (same members and values).
namespace MeldaRix.Api.Common
{
    #region Friendly Error Codes
    /// <summary>
    /// These error codes generally mean 'caused by user'.  Yes, this includes
    /// internal server errors too.  Note that they should correlate in ranges to the Http* codes.
    /// 
    /// Unless you're explicitly attempting to return a more descriptive error,
    /// it's best to use one of the Http*Exceptions as they include the correct
    /// HTTP status code when an API error is produced as a result.
    /// </summary>
    public enum ApiErrorCode
    {
        // 12x - authentication
        Auth_General             = 120,
        /// <summary>
        /// Values are grouped by range. Callers may depend on the numbers, so existing values must
        /// not be changed.
        /// </summary>
        Auth_Required            = 121,
        Auth_LoginFail           = 122,
        Auth_ReauthRequired      = 123,
        Auth_BadAuth             = 124,
        Auth_BadSubdomain        = 125,
        Auth_ToolDenied          = 126,
        Auth_BadControlPlane     = 127,

        /// <summary>
        /// The 15x block is kept apart from the 12x authentication codes.
        /// </summary>
        Auth_SSO_InvalidSignature  = 150,
        Auth_SSO_InvalidTimeStamp  = 151,
        Auth_SSO_InvalidClaim      = 152,

        // 22x - definitive failure regarding operation
        Op_General                 = 220,
        Op_Unsupported             = 221,
        Op_MissingParam            = 222,
        Op_InvalidParam            = 223,
        Op_InvalidForTarget        = 224,
        /// <summary>
        /// Name the queue page uses for an invalid queue or item id; the same code as Op_InvalidParam.
        /// </summary>
        PARAMETER_INCORRECT        = Op_InvalidParam,

        /// <summary>
        /// 25x codes mean the operation was refused by permission or quota.
        /// </summary>
        Op_DeniedForAccount        = 250,
        Op_DeniedForApiUser        = 251,
        Op_DeniedForTarget         = 252,
        Op_DeniedForTargetOwner    = 253,
        OP_DeniedForStorageQuota   = 254,

        // 32x - definitive failure regarding target of operation
        Target_General             = 320,
        Target_WrongContext        = 321,
        Target_PartialFailure      = 322,
        /// <summary>
        /// Not found sits at 350, away from the 32x target codes.
        /// </summary>
        Target_NotFound            = 350,


        // 42x - failure to _somehow_ create the target
        // This means we had to _change_ the base object to accomplish the task.
        Create_GeneralFail         = 420,
        Create_InvalidParent       = 421,

        // 43x - failure to modify in a specific way
        Edit_GeneralFail           = 430,

        // 45x - attempt to createmove when target alreay exists
        Create_AlreadyExists       = 450,
        /// <summary>
        /// Edit conflicts use 460, apart from the 45x create conflicts.
        /// </summary>
        Edit_AlreadyExists         = 460,

        Restore_ItemNotDeleted     = 470,


        // 5xx - internal server issues
        SF_General                 = 500,
        SF_Maintenance             = 502,
        SF_RateLimit               = 503,
        SF_OverCapacity            = 504,
        SF_HTTPSRequired           = 505,
        SF_InvalidResource         = 506,
        /// <summary>
        /// Name the Documentum connector uses for an unexpected server failure; the same code as SF_General.
        /// </summary>
        InternalServerError        = SF_General,

        /// <summary>
        /// 6xx codes are for storage-center failures such as upload preparation and invalid upload
        /// IDs.
        /// </summary>
        SC_General                 = 600,
        SC_ServerOverCapacity      = 601,
        SC_UploadPrepFailed        = 602,
        SC_DownloadPrepFailed      = 603,
        SC_Unavailable             = 604,
        SC_Invalid_UploadID        = 605,
    }

    /// <summary>
    /// Different types of output.  JsonP modifies Json, though both may be passed in.
    /// If you're adding a new format that uses a different base output type this will need
    /// to be changed (or a new output type will have to be introduced), which explains why this
    /// enum is in the ApiCommon project, not the library for which the format applies.
    /// </summary>
    public enum OutputFormat
    {
        /// <summary>
        /// Appending new members keeps the existing numeric values unchanged.
        /// </summary>
        Default,
        Text,
        Json,
        Xml,
        /// <summary>
        /// JsonP is a variation of Json, so code that checks for Json output may also need to
        /// handle JsonP.
        /// </summary>
        JsonP
    }
    #endregion
}
