/*
 * Holds HTTP proxy settings and checks changes to them. The properties are init-only, so after
 * construction only the Set methods and Reset write the private fields. Each Set method validates
 * its input, gathers messages in a CallResult, and writes fields only when that result reads as
 * success. IsValid checks the object as a whole, and SetEnabled needs an address to be set first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class HttpProxyConfiguration
    {
        private bool _isEnabled;
        private string _address;
        private int _port = 80;
        private HttpProxyAuthType _authType;
        private string _userName;
        private string _domain;
        private string _password;
        private string _bypassList;
        private bool _bypassOnLocal = true;

        /// <summary>
        /// Tells nullable flow analysis that Address is non-null when this is true; the attribute
        /// checks nothing at run time.
        /// </summary>
        [MemberNotNullWhen(true, nameof(Address))]
        public bool IsEnabled
        {
            [MemberNotNullWhen(true, nameof(Address))]
            get { return _isEnabled; }
            [MemberNotNullWhen(true, nameof(Address))]
            init { _isEnabled = value; }
        }

        // Guaranteed to be not null when IsEnabled is true
        public string Address
        {
            get { return _address; }
            init { _address = value; }
        }

        public int Port
        {
            get { return _port; }
            init { _port = value; }
        }

        public HttpProxyAuthType AuthType
        {
            get { return _authType; }
            init { _authType = value; }
        }

        public string UserName
        {
            get { return _userName; }
            init { _userName = value; }
        }

        public string Domain
        {
            get { return _domain; }
            init { _domain = value; }
        }

        public string Password
        {
            get { return _password; }
            init { _password = value; }
        }

        public bool BypassOnLocal
        {
            get { return _bypassOnLocal; }
            init { _bypassOnLocal = value; }
        }

        public string BypassList
        {
            get { return _bypassList; }
            init { _bypassList = value; }
        }

        /// <summary>
        /// True whenever the proxy is disabled; when enabled, Address needs a value and Port must
        /// pass IsValidPort, so 8080 passes while 0 or 65535 fails.
        /// </summary>
        public bool IsValid()
        {
            return
                !IsEnabled ||
                IsEnabled && Address.HasValue() && IsValidPort(Port);
        }

        public CallResult SetAddressAndPort(string address, string port)
        {
            var result = CallResult.AssumeSuccess();

            // Both checks run before anything is returned, so the caller gets every failure
            // message at once.
            if (!address.IsValidHost())
            {
                result.AddFailure($"Invalid Proxy Address: {address}");
            }

            if (!int.TryParse(port, out var value) || !IsValidPort(value))
            {
                result.AddFailure($"Invalid Proxy Port: {port}");
            }

            // Address and port are stored together only on success, so a bad port also keeps the
            // old address.
            if (result)
            {
                _address = address;
                _port = value;
            }

            return result;
        }

        public CallResult SetAuthorization(string aType, string userName, string password, string domain)
        {
            var result = CallResult.AssumeSuccess();

            // Parsing ignores case; a failed parse is recorded, but the credential checks below
            // still run.
            if (!Enum.TryParse(aType, true, out HttpProxyAuthType type))
            {
                result.AddFailure($"Invalid Authentication Type: {aType}");
            }

            // With type None no credentials are needed, so the user name and password may be
            // empty.
            if (type != HttpProxyAuthType.None)
            {
                if (!userName.HasValue())
                {
                    result.AddFailure("Invalid Proxy Username.");
                }

                if (!password.HasValue())
                {
                    result.AddFailure("Invalid Proxy Password.");
                }
            }

            if (result)
            {
                _authType = type;
                _userName = userName;
                _password = password;
                // Domain is stored as given and never validated.
                _domain = domain;
            }

            return result;
        }

        public CallResult SetBypassOptions(bool bypassLocal, string bypassList)
        {
            // A list with no value skips validation and is stored as given.
            if (bypassList.HasValue())
            {
                // Empty entries are dropped, so "a;;b" yields a and b; whitespace around items is
                // not trimmed.
                foreach (string item in bypassList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        _ = new Regex(item);
                    }
                    catch (Exception e)
                    {
                        // The first item that fails to compile as a Regex returns at once, and
                        // both bypass fields stay unchanged.
                        return CallResult.Fail($"Invalid bypass list item: {item}", e);
                    }
                }
            }

            _bypassOnLocal = bypassLocal;
            _bypassList = bypassList;
            return CallResult.Success();
        }

        public CallResult SetEnabled(bool enabled)
        {
            // Only Address is examined, and this holds for disabling as well as enabling.
            if (Address.HasValue() && Address.IsValidHost())
            {
                _isEnabled = enabled;
                return CallResult.Success();
            }

            return CallResult.Fail("Address and Port should be set before Proxy can be enabled.");
        }

        public VoidCallResult SetPassword(string password)
        {
            // Unlike SetAuthorization, this stores the password without any check.
            return _password = password;
        }

        public void Reset()
        {
            // A fresh instance supplies the field-initializer defaults (port 80, local bypass on),
            // so any new field must be copied here too.
            var defaultConfig = new HttpProxyConfiguration();
            _isEnabled = defaultConfig.IsEnabled;
            _address = defaultConfig.Address;
            _port = defaultConfig.Port;
            _authType = defaultConfig.AuthType;
            _userName = defaultConfig.UserName;
            _password = defaultConfig.Password;
            _domain = defaultConfig.Domain;
            _bypassList = defaultConfig.BypassList;
            _bypassOnLocal = defaultConfig.BypassOnLocal;
        }

        private bool IsValidPort(int port)
        {
            // Accepts 1 through 65534.
            return port > 0 && port < 65535;
        }
    }
}
