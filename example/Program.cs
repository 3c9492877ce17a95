/*
 * Writes one random 32-byte secret, protected with Windows DPAPI for the current user, into a temp
 * directory. It points a PropertyLoader at that directory, registers a service type and gets the
 * component auth service for it. It then issues a token and an Authorization header to itself,
 * optionally carrying a user from the two arguments. Both are validated and printed, and the
 * example shows what happens when the same token comes back and when an empty one arrives.
 */
using LandeRen.Foundation.Common;
using LandeRen.Foundation.Common.UserMgnt.DTO;
using LandeRen.Foundation.Crypto.JWT;
using LandeRen.Foundation.Security.DataProtect.Windows;
using LandeRen.Foundation.Security.JWT;
using LandeRen.Foundation.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;

[assembly: SupportedOSPlatform("windows")]

namespace LandeRen.Foundation.Security.Example
{
    /// <summary>
    /// The calling service's part: its deployment secret, its service type, a token it gives
    /// itself, and what ValidateToken makes of it. Arguments: [tenant username].
    /// </summary>
    public static class Program
    {
        private class ExampleServiceType : IServiceType
        {
            public String AppName => "Example";
        }

        public static void Main(String[] args)
        {
            // One deployment secret, protected for this user account, in a directory of its own
            String secrets = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LandeRen.Security.Example")).FullName;
            DataProtectionWindows protection = new DataProtectionWindows();
            protection.setProtectAsUser(true);
            // The file holds DPAPI output under CurrentUser scope, so only this same Windows
            // account can unprotect it again.
            File.WriteAllBytes(Path.Combine(secrets, "deployment.secret"), protection.Protect(RandomNumberGenerator.GetBytes(32)));
            PropertyLoader loader = new PropertyLoader(new Dictionary<String, String> { [AbstractAuthService.JWE_DEPLOYMENT_SECRETS_DIRECTORY_PATH] = secrets });

            IServiceType example = new ExampleServiceType();
            // The type is registered before GetInstance, so the service built next counts it among
            // the issuers and subjects it accepts.
            AllServiceTypes.KnownTypes.Add(example);
            ComponentAuthService service = ComponentAuthService.GetInstance(example, loader);

            // With any argument count other than two, the user is null, the tokens carry no user
            // and Print shows "none".
            SOLRAZOUserAuthDetails user = args.Length == 2 ? new SOLRAZOUserAuthDetails { tenantId = args[0], username = args[1] } : null;
            String token = service.GenerateToken(example, user);
            String header = service.GenerateAuthorizationHeader(example, user);

            Print("token", service.ValidateToken(token));
            Print("Authorization header", service.ValidateToken(header));
            Refuse("the same token again", () => service.ValidateToken(token));
            Refuse("an empty token", () => service.ValidateToken(""));
        }

        private static void Print(String what, TokenDetails details)
        {
            String user = details.SOLRAZOUserAuthDetails == null ? "none" : details.SOLRAZOUserAuthDetails.tenantId + "/" + details.SOLRAZOUserAuthDetails.username;
            Console.WriteLine("Valid " + what + ": issuer " + details.Issuer.AppName + ", user " + user + ", expires " + details.Expiration + " UTC");
        }

        /// <summary>
        /// Only JWTException is caught and printed; an exception of any other type propagates out
        /// of Main.
        /// </summary>
        private static void Refuse(String what, Action validate)
        {
            try
            {
                validate();
                Console.WriteLine("Accepted " + what);
            }
            catch (JWTException e)
            {
                Console.WriteLine("Refused " + what + ": " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
