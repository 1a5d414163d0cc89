/*
 * Shared constants for sign-in: component identifiers, the registry location, request header
 * names, user-facing status texts, method and policy-decision strings, and Kerberos logon submit
 * types.
 */
using System;
using System.Security;
using static SydeRio.PInvoke;


namespace SydeRio
{
    public static class Constants
    {
        /// <summary>
        /// These identifiers must match the ones used when the provider, its tile and its filter
        /// are registered; changing one makes Windows see a different component.
        /// </summary>
        public const string CredentialProviderUID    = "3008F6BE-7E2B-4355-8FAE-B4632FCD9169";
        public const string CredentialProviderTileUID = "EE348994-C9E4-420B-A3D1-95DBE17D259B";
        public const string CredentialProviderFilterUID = "FB60C6A7-9514-40B7-AFAB-784139C06256";
        public const string RegistryPath = @"Software\Lorvetec\SydeRio";
        /// <summary>
        /// Names of request headers for a caller id, a signing time and a signature.
        /// CryptoUtil.SignPayload produces signatures as lowercase hex text.
        /// </summary>
        public const string PZ_ID_HEADER = "X-Calbetor-Id";
        public const string PZ_TIMESTAMP_HEADER = "X-Calbetor-Signature-Time";
        public const string PZ_SIGNATURE_HEADER = "X-Calbetor-Signature";
        public const string PZ_API_VERSION_HEADER = "X-Api-Version";
        public const string API_VERSION_NUMBER = "2021-06-14";
        /// <summary>
        /// Title and description pairs shown while a request is pending or once it has finished;
        /// each _DESCRIPTION text belongs to the constant just before it.
        /// </summary>
        public const string AUTH_STATUS_PUSH_WAITING = "Waiting for approval...";
        public const string AUTH_STATUS_PUSH_WAITING_DESCRIPTION = "A push request has been automatically sent to your device. Please approve it on your device.";
        public const string AUTH_STATUS_TEXT_WAITING = "Message Sent.";
        public const string AUTH_STATUS_TEXT_WAITING_DESCRIPTION = "Please check your phone messages to receive your verfication code.";
        public const string AUTH_STATUS_CALL_WAITING = "Calling...";
        public const string AUTH_STATUS_CALL_WAITING_DESCRIPTION = "Please answer your phone to receive your verification code.";
        public const string AUTH_STATUS_SUCCESS = "Success";
        public const string AUTH_STATUS_SUCCESS_DESCRIPTION = "Request approved. Logging you in shortly...";
        public const string AUTH_STATUS_DENIED = "Authentication Denied";
        public const string AUTH_STATUS_DENIED_DESCRIPTION = "The request was denied. Please try again.";
        public const string USER_LOCKED_OUT = "You have failed authenticating too many times in a row and are now locked out.";
        public const string SERVER_ASYNC = "Local and server time off by";
        public const string BYPASS_OPTION = "I don't have my devices";
        /// <summary>
        /// Sample text for input fields; the SMS value carries one space on each side.
        /// </summary>
        public const string PASSCODE_PLACEHOLDER = "123456";
        public const string SMS_PLACEHOLDER = " 12345678 ";

        /// <summary>
        /// Result of an authentication attempt: allowed, still pending, or denied.
        /// </summary>
        public enum AUTH
        {
            allow,
            waiting,
            deny
        }

        public enum CHECK_USER_RESULTS
        {
            enforce,
            bypass,
            block,
            automatic
        }

        /// <summary>
        /// Method identifiers held as lowercase snake_case strings, compared by value.
        /// </summary>
        internal static class METHOD_TYPES
        {
            public const string CALL_OTP = "call_otp";
            public const string TEXT_OTP = "text_otp";
            public const string TEXT_CLIENTLESS = "text_clientless";
            public const string PUSH = "push";
            public const string TOTP = "totp";
            public const string KRYPTON = "krypton";
            public const string HARDWARE_TOKEN = "hardware_token";
            public const string SMS_CLIENTLESS = "sms_clientless";
            public const string OFFLINE_CODE = "offline_code";
            public const string BYPASS = "bypass";
        }

        /// <summary>
        /// The BYPASS text here equals METHOD_TYPES.BYPASS, so the two match when compared as
        /// strings.
        /// </summary>
        internal static class POLICY_DECISION
        {
            public const string LOCKED_OUT = "locked_out";
            public const string DENY = "deny";
            public const string BYPASS = "bypass";
            public const string ENROLL_PERSON = "enroll_person";
            public const string ENROLL_DEVICE = "enroll_device";
            public const string AUTHENTICATE_USER = "authenticate_user";
            public const string NO_ACTIVE_DEVICE = "no_active_device";
        }

        /// <summary>
        /// The values follow the Windows KERB_LOGON_SUBMIT_TYPE numbering, so they can go straight
        /// into a Kerberos logon buffer's message type; renumbering them breaks the logon.
        /// </summary>
        public enum KERB_LOGON_SUBMIT_TYPE
        {
            KerbInteractiveLogon = 2,
            KerbSmartCardLogon = 6,
            KerbWorkstationUnlockLogon = 7,
            KerbSmartCardUnlockLogon = 8,
            KerbProxyLogon = 9,
            KerbTicketLogon = 10,
            KerbTicketUnlockLogon = 11,
            KerbS4ULogon = 12,
            KerbCertificateLogon = 13,
            KerbCertificateS4ULogon = 14,
            KerbCertificateUnlockLogon = 15,
            KerbNoElevationLogon = 83,
            KerbLuidLogon = 84
        }
    }
}
