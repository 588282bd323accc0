namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Threading;

    using Melmedex.Rsm.GeneralUtilities;
    using Melmedex.Rsm.Utilities.Locale;

    using NativeMethods = Melmedex.Rsm.GeneralUtilities.NativeMethods;
    using NativeMethodsLinux = Melmedex.Rsm.GeneralUtilities.NativeMethodsLinux;

    /// <summary>
    /// A static class used to manipulate identity.
    /// </summary>
    public static class IdentityHelper
    {
        private const string sdsamNamespace = "System.DirectoryServices.AccountManagement";
        private static string sdsamPath;

        /// <summary>
        /// Both identities are computed once per process here, so impersonation started later never
        /// changes them; AlternateCurrentIdentity is derived from CurrentIdentity and must be
        /// assigned second.
        /// </summary>
        static IdentityHelper()
        {
            CurrentIdentity = CacheCurrentIdentity();
            AlternateCurrentIdentity = CacheAlternateIdentity();
        }

        /// <summary>
        /// Gets the current identity name.
        /// </summary>
        /// <remarks>
        /// This property is cached to provide consistent results
        /// throughout the lifetime of a thread regardless of impersonation.
        /// </remarks>
        /// 
        public static string CurrentIdentity
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the current identity name in a different form that the CurrentIdentity property.
        /// </summary>
        /// <remarks>
        /// This is used when the DNS domain name and the authentication domain name don't match.
        /// </remarks>
        /// 
        public static string AlternateCurrentIdentity
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets whether the current identity is a system account.
        /// A system account will have the form "domain\SYSTEM".
        /// </summary>
        public static bool IsCurrentIdentitySystemAccount
        {
            get
            {
                return IsSystemAccount(CurrentIdentity);
            }
        }

        /// <summary>
        /// Gets whether the current identity is the root account.
        /// </summary>
        public static bool IsCurrentIdentityRootAccount
        {
            get
            {
                return IsRootAccount(CurrentIdentity);
            }
        }

        /// <summary>
        /// Gets whether the current identity is system, root, or rsmadmin account.
        /// </summary>
        public static bool IsCurrentIdentitySpecialAdminAccount
        {
            get
            {
                return (
                       IsCurrentIdentitySystemAccount || IsCurrentIdentityRootAccount || CurrentIdentity.Equals("rsmadmin"));
            }
        }

        /// <summary>
        /// Determines whether the specified account is a system account.
        /// A system account will have the form "domain\SYSTEM".
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>Returns a value indicating whether the specified account is a system account.</returns>
        public static bool IsSystemAccount(string username)
        {
            // Ordinal and case-sensitive suffix match, so "NT AUTHORITY\SYSTEM" matches but
            // "domain\system" does not; any name ending in "SYSTEM", such as "OPSYSTEM", also
            // matches. A null username throws.
            return username.EndsWith("SYSTEM", StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether the specified account is a root account.
        /// A root account will have the name "root".
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>Returns a value indicating whether the specified account is a root account.</returns>
        public static bool IsRootAccount(string username)
        {
            // Exact, case-sensitive match on the bare name; "host\root" or "Root" is not treated
            // as root.
            return username.Equals("root", StringComparison.Ordinal);
        }

        /// <summary>
        /// Determines whether the specified account is a special administrator account.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <returns>Returns a value indicating whether the specified account is a special administrator account.</returns>
        public static bool IsSpecialAdminAccount(string username)
        {
            // The "rsmadmin" check uses the default ordinal comparison, so only the bare
            // lower-case name matches, not "domain\rsmadmin".
            return (
                   IsSystemAccount(username) || IsRootAccount(username) || username.Equals("rsmadmin"));
        }

        /// <summary>
        /// Take apart a name of the form "user", "domain\user" or "exchange_domain.extension\user".
        /// </summary>
        /// <param name="identityName">The identity name in the form "user", "domain\user" or "exchange_domain.extension\user".</param>
        /// 
        /// <returns>Returns a Tuple of (domain, user) or (null, user).</returns>
        /// 
        public static Tuple<string, string> SplitIdentity(string identityName)
        {
            if (string.IsNullOrWhiteSpace(identityName))
            {
                throw new ArgumentNullException("identityName");
            }
            string[] parts = identityName.Split('\\');
            if (parts.Length > 2)
            {
                throw new ArgumentException(
                    Message.Format(
                        "Invalid account name {0}. The name must be either 'user' or 'domain\\user' or 'user@domain'.",
                        identityName));
            }
            if (parts.Length == 2)
            {
                return new Tuple<string, string>(parts[0], parts[1]);
            }
            parts = identityName.Split('@');
            if (parts.Length > 2)
            {
                throw new ArgumentException(
                    Message.Format(
                        "Invalid account name {0}. The name must be either 'user' or 'domain\\user' or 'user@domain'.",
                        identityName));
            }
            if (parts.Length == 2)
            {
                return new Tuple<string, string>(parts[1], parts[0]);
            }
            // A plain name yields a null domain, which MakeIdentity turns back into just the user.
            return new Tuple<string, string>(null, parts[0]);
        }

        /// <summary>
        /// Normalize an identity to the 'domain\user' form. 
        /// </summary>
        public static string NormalizeIdentity(string identityName)
        {
            Tuple<string, string> parts = SplitIdentity(identityName);
            return MakeIdentity(parts.Item1, parts.Item2);
        }

        /// <summary>
        /// Take apart a name of the form "user", "domain\user" or "exchange_domain.extension\user".
        /// </summary>
        /// 
        /// <param name="identityName">The identity name in the form 'user', 'user@domain' or 'domain\user'.</param>
        /// <param name="domain">The domain name or null.</param>
        /// <param name="user">The username.</param>
        /// 
        public static void SplitIdentity(string identityName, out string domain, out string user)
        {
            Tuple<string, string> parts = SplitIdentity(identityName);
            domain = parts.Item1;
            user = parts.Item2;
        }

        /// <summary>
        /// Make an identity name of the form "domain\user" or "user".
        /// </summary>
        public static string MakeIdentity(string domain, string user)
        {
            // Returns null when user is null or empty, whatever the domain; an empty domain drops
            // the separator, e.g. (null, "joe") gives "joe".
            string result = null;
            if (!string.IsNullOrEmpty(user))
            {
                result = string.IsNullOrEmpty(domain) ? user : string.Format("{0}\\{1}", domain, user);
            }
            return result;
        }

        /// <summary>
        /// Get the short form of the current account name (the account without the domain).
        /// </summary>
        /// <returns></returns>
        /// 
        public static string CurrentIndentityWithoutDomain()
        {
            return IdentityHelper.SplitIdentity(CurrentIdentity).Item2;
        }

        /// <summary>
        /// Gets the current identity.
        /// </summary>
        /// <returns>Returns the current identity as a string.</returns>
        /// 
        public static string CacheCurrentIdentity()
        {
            if (PlatformHelper.IsOnWindows)
            {
                return GetCurrentIdentityWindows();
            }
            else
            {
                return GetCurrentIdentityLinux_ThreadSafe();
            }
        }

        /// <summary>
        /// Returns CurrentIdentity unchanged on Linux, when there is no domain part, or when
        /// neither environment variable names a different domain.
        /// </summary>
        public static string CacheAlternateIdentity()
        {
            //[OS ESSENTIAL] Linux only needs CurrentIdentity. Logic to calculate AlternateCurrentIndentity is not needed on Linux

            if (PlatformHelper.IsOnWindows)
            {
                string domain;
                string user;
                IdentityHelper.SplitIdentity(CurrentIdentity, out domain, out user);
                if (string.IsNullOrWhiteSpace(domain))
                {
                    return CurrentIdentity;
                }

                //
                // If the DNS domain and authentication domain are different,
                // environment variable USERDNSDOMAIN should have a value.
                // It seems to happen only if the machine is NOT on the authentication domain.
                // It is the apparent default (i.e., we default INTO the authentication domain).
                //
                // The Exchange Outlook product is one where CurrentIdentity and AlternateCurrentIndentity
                // are used. In the 12.0 release, a customer was seeing CAS errors because 
                // their DNS domain name did not match the domain on which Active Directory was configured.
                // When the jobs containing the directory of the
                // user's mailbox were created before, I believe they always used Authentication logic.
                // When the code was changed to provide non-Authentication based identity information
                // for folders (Outlook MAPI code returns non-authenticated usernames), CAS activation failed
                // for users whose DNS names did not match the domains in the email address.
                //
                string userDNSDomain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
                // Comparison ignores case, so "CORP" and "corp" count as the same domain and no
                // alternate form is produced.
                if (!string.IsNullOrWhiteSpace(userDNSDomain) && !userDNSDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                {
                    return IdentityHelper.MakeIdentity(userDNSDomain, user);
                }
                //
                // A second form of environment variable was always being set on two different computers 
                // in testing. If USERDNSDOMAIN didn't work,
                // we tried that and it seemed to work fine on those computers; but the computers themselves 
                // belonged to the local domain, too.
                //
                userDNSDomain = Environment.GetEnvironmentVariable("USERDOMAIN");
                if (!string.IsNullOrWhiteSpace(userDNSDomain) && !userDNSDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                {
                    return IdentityHelper.MakeIdentity(userDNSDomain, user);
                }
            }
            return CurrentIdentity;
        }
        private static string GetCurrentIdentityLinux_ThreadSafe()
        {
            // Both buffers are freed in the finally block; the 1024-byte scratch buffer holds the
            // strings that the passwd struct points into, so pw_name must be read before it is
            // freed.
            IntPtr pwd = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMethodsLinux.passwd)));
            IntPtr buffer = Marshal.AllocHGlobal(1024);
            IntPtr result = IntPtr.Zero;

            try
            {
                uint uid = NativeMethodsLinux.getuid();
                uint euid = NativeMethodsLinux.geteuid();
                // The lookup uses the effective uid, so a setuid process reports the account it
                // runs as, not the one that launched it; uid is only logged.
                int retVal = NativeMethodsLinux.getpwuid_r(euid, pwd, buffer, 1024, out result);
                // A zero return with a null result pointer (no entry for the uid) is not caught
                // here.
                if (retVal != 0)
                {
                    throw new InvalidOperationException(string.Format("getpwuid_r returned nonzero value {0}", retVal));
                }

                NativeMethodsLinux.passwd p = (NativeMethodsLinux.passwd)Marshal.PtrToStructure(pwd, typeof(NativeMethodsLinux.passwd));
                LogService.Log(LogLevel.INFO, SystemMessage.Format("Current Identity: uid = {0}, euid = {1}, name = {2}", uid, euid, p.pw_name));
                return p.pw_name;
            }
            catch (Exception ex)
            {
                Console.WriteLine("PInvoke of getpwuid_r failed: {0}", ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(pwd);
                Marshal.FreeHGlobal(buffer);
            }
            // Any failure, including a nonzero getpwuid_r return, is reported on the console and
            // yields the literal name "UNKNOWN" instead of throwing.
            return "UNKNOWN";
        }
        private static string GetCurrentIdentityWindows()
        {
            //
            // Get Application Identity, if set
            //
            WindowsIdentity myID = Thread.CurrentPrincipal.Identity as WindowsIdentity;
            if (myID == null)
            {
                //
                // Get Process's Identity
                //
                myID = WindowsIdentity.GetCurrent();
            }
            return myID.Name;
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework")]
        /// <summary>
        /// Get the admin level of the caller.
        /// </summary>
        public static AdminLevel GetAdminLevel()
        {
            AdminLevel adminLevel;
            // Passing true also enables the UAC check, so a non-elevated member of Administrators
            // is reported as NonElevatedAdmin rather than NonAdmin.
            IsCallerAdministrator(true, out adminLevel);
            return adminLevel;
        }

        /// <summary>
        /// Check to see if caller is admin or not, regardless of client type (Fluent, Fluent+HPC, CFXSolve etc).
        /// </summary>
        /// <returns>true if caller is admin. else false</returns>
        public static bool IsCallerAdministrator()
        {
            AdminLevel adminLevel;
            // The UAC check is skipped here, so a non-elevated administrator returns false.
            return IsCallerAdministrator(false, out adminLevel);
        }

        /// <summary>
        /// Check to see if caller is actually an administrator, regardless of whether this code is elevated.
        /// </summary>
        /// <returns>True if calling code is ran by a system administrator. If called on unix, it checks for an effective UID of 0, else for admin, then false if otherwise.</returns>
        public static bool IsCallerSystemAdministrator()
        {
            // On Unix only the effective uid is checked; uid 0 is treated as administrator.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                uint euid = NativeMethodsLinux.geteuid();
                return euid == 0;
            }
            else
            {
                // Get the identity associated with the current security context
                //
                WindowsIdentity myID = Thread.CurrentPrincipal.Identity as WindowsIdentity;
                if (myID == null)
                {
                    //
                    // Get Process's Identity
                    //
                    myID = WindowsIdentity.GetCurrent();
                }

                // Determine if these credentials refer to an administrator
                //
                if (myID == null)
                {
                    return false;
                }

                WindowsPrincipal windowsPrincipal = new WindowsPrincipal(myID);
                if (windowsPrincipal == null)
                {
                    return false;
                }

                return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework")]
        private static bool IsCallerAdministrator(bool checkUAC, out AdminLevel adminLevel)
        {
            // Defaults to NonAdmin so every false return leaves a defined level.
            adminLevel = AdminLevel.NonAdmin;

            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Only the Windows path is implemented; callers on Linux get an exception rather
                // than a result.
                throw new Exception(Message.Format("This code is not valid on Linux"));
            }

            // Get the identity associated with the current security context
            WindowsIdentity myID = Thread.CurrentPrincipal.Identity as WindowsIdentity;
            if (myID == null)
            {
                // Get Process's Identity
                myID = WindowsIdentity.GetCurrent();
            }

            WindowsPrincipal windowsPrincipal = new WindowsPrincipal(myID);
            if (windowsPrincipal == null)
            {
                return false;
            }

            // Checks run in order Admin, then RsmAdmin, then NonElevatedAdmin, and the first match
            // decides the level.
            bool isAdmin = windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
            if (isAdmin)
            {
                adminLevel = AdminLevel.Admin;
                return true;
            }
            // Checking for RSM Admins
            string rsmAdminGrp = string.Format("{0}\\RSM Admins", Environment.MachineName);
            isAdmin = windowsPrincipal.IsInRole(rsmAdminGrp);
            if (isAdmin)
            {
                adminLevel = AdminLevel.RsmAdmin;
                return true;
            }

            if (checkUAC && IsNonElevatedAdministrator(myID))
            {
                adminLevel = AdminLevel.NonElevatedAdmin;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified user is as a non-elevated administrator.
        /// </summary>
        /// <param name="identityName">The identity name.</param>
        /// <returns></returns>
        public static bool IsNonElevatedAdmin(string identityName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                throw new NotSupportedException(Message.Format("IsNonElevatedAdmin can only be called from Windows."));
            }

            // Returns false before any lookup on systems that are not Windows NT 6 or later.
            if (!IsSystemSupportingUAC())
            {
                return false;
            }

            // The account-management assembly is loaded by path through reflection; if the file is
            // absent the method returns false instead of failing.
            string path = GetAccountManagementAssemblyPath();
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            Type principalContextType = null;
            Type groupType = null;
            Type userType = null;

            object principalContextInstance = null;
            object userPrincipalContextInstance = null;
            object grpInstance = null;
            object userInstance = null;

            try
            {
                Assembly sdsamAssembly = Assembly.LoadFrom(path);
                Type ctxTypeEnum = sdsamAssembly.GetType(string.Format("{0}.ContextType", sdsamNamespace));
                object ctxTypeMachine = ctxTypeEnum.GetField("Machine").GetValue(null);

                principalContextType = sdsamAssembly.GetType(string.Format("{0}.PrincipalContext", sdsamNamespace));
                ConstructorInfo machineCtxConstructor = principalContextType.GetConstructor(new Type[] { ctxTypeEnum, typeof(string) });
                principalContextInstance = machineCtxConstructor.Invoke(new object[] { ctxTypeMachine, null });

                groupType = sdsamAssembly.GetType(string.Format("{0}.GroupPrincipal", sdsamNamespace));
                grpInstance = groupType.InvokeMember(
                    "FindByIdentity",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                    null,
                    null,
                    new object[] { principalContextInstance, "Administrators" });

                if (grpInstance != null)
                {
                    object ctxTypeDomain = ctxTypeEnum.GetField("Domain").GetValue(null);
                    string[] parts = identityName.Split('\\');
                    string domain = parts.Length > 1 ? parts[0] : null;
                    userPrincipalContextInstance = machineCtxConstructor.Invoke(new object[] { ctxTypeDomain, domain });

                    userType = sdsamAssembly.GetType(string.Format("{0}.UserPrincipal", sdsamNamespace));
                    userInstance = userType.InvokeMember(
                        "FindByIdentity",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        null,
                        new object[] { userPrincipalContextInstance, identityName });

                    if (userInstance != null)
                    {
                        MethodInfo isMemberOfMethod = userType.GetMethod("IsMemberOf", new Type[] { groupType });
                        // Membership is tested against the local machine's Administrators group,
                        // independent of whether the user's token is elevated.
                        bool isMember = (bool)isMemberOfMethod.Invoke(userInstance, new object[] { grpInstance });
                        if (isMember)
                        {
                            return true;
                        }
                    }
                }
            }
            finally
            {
                // Disposal runs in the reverse order of creation, and each object is disposed only
                // if it was created before a failure.
                if (userInstance != null)
                {
                    userType.InvokeMember(
                        "Dispose",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        userInstance,
                        null);
                }

                if (userPrincipalContextInstance != null)
                {
                    principalContextType.InvokeMember(
                        "Dispose",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        userPrincipalContextInstance,
                        null);
                }

                if (grpInstance != null)
                {
                    groupType.InvokeMember(
                       "Dispose",
                       BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                       null,
                       grpInstance,
                       null);
                }

                if (principalContextInstance != null)
                {
                    principalContextType.InvokeMember(
                        "Dispose",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        principalContextInstance,
                        null);
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether the current user is a non-elevated administrator.
        /// </summary>
        private static bool IsNonElevatedAdmin()
        {
            if (!IsSystemSupportingUAC())
            {
                return false;
            }

            bool isMember = false;

            string path = GetAccountManagementAssemblyPath();
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            Type principalContextType = null;
            Type groupType = null;
            Type userType = null;

            object principalContextInstance = null;
            object grpInstance = null;
            object userInstance = null;
            try
            {
                Assembly sdsamAssembly = Assembly.LoadFrom(path);
                Type ctxTypeEnum = sdsamAssembly.GetType(string.Format("{0}.ContextType", sdsamNamespace));
                object ctxTypeMachine = ctxTypeEnum.GetField("Machine").GetValue(null);

                principalContextType = sdsamAssembly.GetType(string.Format("{0}.PrincipalContext", sdsamNamespace));
                ConstructorInfo machineCtxConstructor = principalContextType.GetConstructor(new Type[] { ctxTypeEnum, typeof(string) });
                principalContextInstance = machineCtxConstructor.Invoke(new object[] { ctxTypeMachine, null });

                groupType = sdsamAssembly.GetType(string.Format("{0}.GroupPrincipal", sdsamNamespace));
                grpInstance = groupType.InvokeMember(
                    "FindByIdentity",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                    null,
                    null,
                    new object[] { principalContextInstance, "Administrators" });

                userType = sdsamAssembly.GetType(string.Format("{0}.UserPrincipal", sdsamNamespace));
                // The current user is taken from the account-management library's
                // UserPrincipal.Current, not from the thread principal used elsewhere.
                PropertyInfo currentProp = userType.GetProperty("Current");
                userInstance = currentProp.GetValue(null, null);

                MethodInfo isMemberOfMethod = userType.GetMethod("IsMemberOf", new Type[] { groupType });
                isMember = (bool)isMemberOfMethod.Invoke(userInstance, new object[] { grpInstance });
            }
            finally
            {
                if (userInstance != null)
                {
                    userType.InvokeMember(
                        "Dispose",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        userInstance,
                        null);
                }

                if (grpInstance != null)
                {
                    groupType.InvokeMember(
                       "Dispose",
                       BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                       null,
                       grpInstance,
                       null);
                }

                if (principalContextInstance != null)
                {
                    principalContextType.InvokeMember(
                        "Dispose",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                        null,
                        principalContextInstance,
                        null);
                }
            }

            return isMember;
        }

        /// <summary>
        /// Determine if the currently running system supports UAC capability
        /// </summary>
        /// <returns>True if system supports UAC. false otherwise</returns>
        private static bool IsSystemSupportingUAC()
        {
            // Major version 6 or higher on Win32NT is treated as UAC-capable; other platforms
            // always return false.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                Environment.OSVersion.Version.Major >= 6)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        ///  Locate System.DirectoryServices.AccountManagement.dll assembly in SDK.
        /// </summary>
        /// <returns>Microsoft's SDK assembly path</returns>
        private static string GetAccountManagementAssemblyPath()
        {
            // The result is cached after the first call; an empty string records that the file is
            // absent so the disk is not checked again.
            if (sdsamPath == null)
            {
                string programFilesFolderPath = Environment.GetEnvironmentVariable("ProgramFiles");
                if (string.IsNullOrEmpty(programFilesFolderPath))
                {
                    // Fallback used only when the ProgramFiles environment variable is empty or
                    // unset.
                    programFilesFolderPath = "C:\\Program Files";
                }

                string folderName = "Reference Assemblies\\Microsoft\\Framework\\v3.5";
                string sdkFolderPath = Path.Combine(programFilesFolderPath, folderName);

                sdsamPath = Path.Combine(sdkFolderPath, "System.DirectoryServices.AccountManagement.dll");
                if (!File.Exists(sdsamPath))
                {
                    sdsamPath = "";
                }
            }
            return sdsamPath;
        }

        /// <summary>
        /// Determine if the given WindowsIdentity is a non elevated admin
        /// Note: ELEVATION_TYPE, TOKEN_INFORMATION_CLASS can be found here http://msdn.microsoft.com/en-us/library/bb530716(VS.85).aspx
        /// </summary>
        /// <param name="windowsIdentity"></param>
        /// <returns>true if non elevated admin</returns>
        public static bool IsNonElevatedAdministrator(WindowsIdentity winsdowsIdentity)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                throw new NotSupportedException(Message.Format("IsNonElevatedAdministrator can only be called from Windows."));
            }

            if (!IsSystemSupportingUAC())
            {
                return false;
            }
            // The token information buffer holds one 32-bit elevation type value, and size is
            // passed as both the buffer length and the returned length.
            int size = Marshal.SizeOf(typeof(int));
            IntPtr tokenInformation = Marshal.AllocHGlobal(size);
            NativeMethods.TokenInformationClass elevationTypeClass = NativeMethods.TokenInformationClass.TokenElevationType;
            bool isTokenInformation = false;
            NativeMethods.TokenElevationType elevationType;

            try
            {
                IntPtr token = winsdowsIdentity.Token;
                //Determine the elevation type
                isTokenInformation = NativeMethods.GetTokenInformation(token, elevationTypeClass, tokenInformation, size, ref size);
                if (!isTokenInformation)
                {
                    // The Win32 error code is converted into the inner exception so the cause is
                    // kept.
                    Exception exception = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException(Message.Format("Couldn't get token information"), exception);
                }
                // Token type available http://msdn.microsoft.com/en-us/library/bb530718(v=vs.85).aspx
                elevationType = (NativeMethods.TokenElevationType)Marshal.ReadInt32(tokenInformation);
                // Only TokenElevationTypeLimited returns true; Default (UAC not in use), Full and
                // unknown values all return false.
                switch (elevationType)
                {
                    // This means you are not using UAC
                    case NativeMethods.TokenElevationType.TokenElevationTypeDefault:
                        return false;
                    // Elevated privileges are applied (using admin credentials), hence false. the reverse is not true - a user with admin privileges
                    // logging into Windows XP, in that case lets check if the user is on admin list 
                    case NativeMethods.TokenElevationType.TokenElevationTypeFull:
                        return false;
                    case NativeMethods.TokenElevationType.TokenElevationTypeLimited:
                        return true;
                    default:
                        return false;
                }
            }
            finally
            {
                // Free the last unmanaged memory pointer
                if (tokenInformation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInformation);
                }
            }
        }

        /// <summary>
        /// Create a valid form of input string to be used as a part of the Windows file name.
        /// ex)
        /// input string "MYDOMAIN\Joe"
        /// returns "MYDOMAIN_Joe".
        /// </summary>
        /// <param name="identity"></param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">If the given identity is null or empty.</exception>
        public static string FileNameValidForm(string identity)
        {
            if (string.IsNullOrEmpty(identity))
            {
                throw new ArgumentNullException("identity");
            }

            // Only backslashes are replaced; other characters not allowed in file names pass
            // through unchanged.
            if (identity.IndexOf('\\') != -1)
            {
                identity = identity.Replace('\\', '_');
            }

            return identity;
        }
    }
}
