/*
 * Checks that AuthResult, built from the URI a sign-in ends on, takes AuthorizeCode from the code
 * query value and leaves the error fields null then.
 */
using System;
using INTEXReportSrv;
using Xunit;

namespace PhoneServiceWF.Tests
{
    public class AuthResultTests
    {
        [Fact]
        public void ResultUriGivesCodeOrUnescapedError()
        {
            AuthResult signedIn = new AuthResult(new Uri("https://login.example/desktop?code=M1a2b"));
            Assert.Equal("M1a2b", signedIn.AuthorizeCode);
            Assert.Null(signedIn.ErrorCode);

            // With no code, error and error_description fill ErrorCode and ErrorDescription, with
            // %20 unescaped to spaces.
            AuthResult refused = new AuthResult(new Uri("https://login.example/desktop?error=access_denied&error_description=The%20user%20said%20no"));
            Assert.Null(refused.AuthorizeCode);
            Assert.Equal("access_denied", refused.ErrorCode);
            Assert.Equal("The user said no", refused.ErrorDescription);
        }
    }
}
