using System;

namespace INTEXReportSrv
{
    public class AuthResult
    {
        /// <summary>
        /// This value will only be set if the client has called the sign in control with 
        /// DISPLAY=WEB_MESSAGE.
        /// </summary>
        public string AuthorizeCode { get; private set; }

        /// <summary>
        /// This will be set if there was a problem with the control
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// This will be set if there was a problem with the control
        /// </summary>
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// Parse the URI to set the appropriate properties
        /// </summary>
        /// <param name="resultUri">URI to parse.</param>
        public AuthResult(Uri resultUri)
        {
            var queryString = resultUri.Query;

            // Drops the leading '?' and splits into name=value pairs; an empty query gives one
            // empty pair that matches no case, so every property stays null.
            var _parameters = queryString.TrimStart(new char[] { '?' }).Split(new char[] { '&' });
            foreach (var param in _parameters)
            {
                // A pair with no '=' yields one part, so a bare "code", "error" or
                // "error_description" would throw on parts[1]. A value holding '=' is cut at its
                // first '='.
                var parts = param.Split(new char[] { '=' });
                switch (parts[0])
                {
                    case "code":
                        this.AuthorizeCode = parts[1];
                        break;

                    case "error":
                        this.ErrorCode = parts[1];
                        break;

                    case "error_description":
                        // Only the description is unescaped; the code and error values are kept
                        // exactly as they appear in the query.
                        this.ErrorDescription = Uri.UnescapeDataString(parts[1]);
                        break;
                }
            }
        }
    }
}
