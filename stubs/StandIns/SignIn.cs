// Stand-in for the sign-in service, which is not rebuilt here. It signs in the account named by
// BELSANOR_USER (the OS user name when that is unset) and hands out a fresh ID token.
using System;

namespace StandIns
{
    public static class SignIn
    {
        public static (string IdToken, string Email) CurrentAccount()
        {
            string email = Environment.GetEnvironmentVariable("BELSANOR_USER");
            if (string.IsNullOrWhiteSpace(email))
            {
                email = Environment.UserName;
            }
            return (Guid.NewGuid().ToString("N"), email);
        }
    }
}
