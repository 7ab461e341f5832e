using System;

namespace MeldaRix.Libraries.Filters
{
        public static class IInputParameterValidatorExtensions
        {
                /// <summary>
                /// Validates the parameter and returns the result of the validation.  If a callback is provided, it will
                /// be executed when the validation fails.  The callback is immediately run before returning the result.
                /// </summary>
                public static bool ValidateParameter<T>(this IInputParameterValidator validator, T value, Func<T, bool> validationFunc, Action<T> validationFailureCallback = null)
                {
                        // A null validation function counts as a failure, so the callback still
                        // runs and false is returned.
                        bool valid = validationFunc?.Invoke(value) ?? false;
                        if (!valid && validationFailureCallback != null)
                                validationFailureCallback(value);
                        return valid;
                }
                                
                /// <summary>
                /// The result is discarded here, so a failure is reported only through the
                /// callback.
                /// </summary>
                public static void ValidateUploadId(this IInputParameterValidator validator, string uploadId, Action<string> validationFailureCallback)
                {
                        validator.ValidateParameter(uploadId, validator.IsUploadIdValid, validationFailureCallback);
                }
        }
}
