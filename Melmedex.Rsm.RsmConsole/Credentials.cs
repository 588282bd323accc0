/*
 * Caches, validates, lists and clears stored account passwords from the console.
 * ProcessOperationArgs maps the second argument to one operation flag and then fills the account,
 * queue and option fields from the remaining arguments. ExecuteOperation later reads those fields
 * to pick one handler. Caching reads a masked password through ReadPassword, which PortalCommand
 * also calls, and hands it to the configuration services. Listing and clearing work from the
 * cached-account map, which is keyed by account and holds the queues each account resolves to.
 * Handlers return 0 on success and 1 when nothing is found, validation fails or an exception is
 * caught.
 */
namespace Melmedex.Rsm.RsmConsole
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Melmedex.Rsm.Client.Core;
  using Melmedex.Rsm.Client.Core.Advanced;
  using Melmedex.Rsm.CredentialManagement;
  using Melmedex.Rsm.Utilities;
  using Melmedex.Rsm.Utilities.Locale;

  /// <summary>
  /// Cache authentication information for an account, enabling
  /// future automated job submissions, file transfers.
  /// </summary>
  internal class Credentials : AbstractConsoleOperation
  {
    /// <summary>
    /// Operation flags set by ProcessOperation, which sets one or throws; ExecuteOperation tests
    /// them in the order cache, validate, list, clear.
    /// </summary>
    private bool _list = false;
    private bool _clear = false;
    private bool _cache = false;
    private bool _validate = false;
    /// <summary>
    /// Set when fewer than two arguments are given, so ExecuteOperation prints usage and returns 1
    /// without running any handler.
    /// </summary>
    private bool _showUsage = false;
    /// <summary>
    /// Set only by -l during validate, and passed as the second argument of the validation call.
    /// </summary>
    private bool _launchProxy = false;
    /// <summary>
    /// Set only by -all during list or clear; it makes those operations go through every cached
    /// account and ignore _account.
    /// </summary>
    private bool _allAccounts = false;
    /// <summary>
    /// Filled from -a, or from the current identity for cache and list when -a is absent; validate
    /// never sets it.
    /// </summary>
    private string _account = null;
    /// <summary>
    /// Filled from -rq; required for validate and optional for the other operations.
    /// </summary>
    private string _queue = null;

    /// <summary>
    /// Initializes a new instance of the <see cref="Credentials"/> class.
    /// </summary>
    /// <param name="args">Range of arguments passed on the command line</param>
    internal Credentials(string[] args) : base(args) { }

    /// <inheritdoc/>
    protected override int ExecuteOperation()
    {
      // The special-admin check runs before the usage check, so such an identity gets exit code 3
      // even when no operation is given.
      if (IdentityHelper.IsCurrentIdentitySpecialAdminAccount)
      {
        Console.WriteLine(SystemMessage.Format("System Admin accounts are not allowed to cache their passwords"));
        return 3;
      }         
      
      if (_showUsage)
      {
        PrintOperationUsage();
        return 1;
      }
      // Any handler exception, including the InvalidOperationException raised when configuration
      // services are unavailable, is printed with the usage text and turned into exit code 1.
      try
      {
        if (_cache)
        {
          return CacheCredentials();
        }
        if (_validate)
        {
          return ValidateCredentials();
        }
        if (_list)
        {
          return ListCredentials();
        }
        if (_clear)
        {
          return RemoveCredentials();
        }
      }
      catch (Exception ex)
      {
        PrintException("Exception performing credentials operation.", ex);
        PrintOperationUsage();
        return 1;
      }
      // Reached only when no operation flag is set.
      return 0;
    }

    private int ListCredentials()
    {
      // A queue given with -rq switches listing to the per-destination view; ProcessOperationArgs
      // already rejects -rq together with an explicit -a for list.
      if (!string.IsNullOrEmpty(_queue))
      {
        return ListCredentialsForQueue(_queue);
      }

      // GetCachedAccounts is called through the advanced interface, so a failed cast is raised as
      // an exception that ExecuteOperation maps to exit code 1.
      var configurationServices = ConfigurationServicesAdvanced.CreateNative() as IConfigurationServicesAdvanced;
      if (configurationServices == null)
      {
        throw new InvalidOperationException("ConfigurationServices not created");
      }
      ReadOnlyDictionary<string, IEnumerable<string>> accounts = configurationServices.GetCachedAccounts();
      if (accounts.Count == 0)
      {
        Console.WriteLine(SystemMessage.Format("No credentials cached."));
        return 1;
      }
      // With -all the single-account check is skipped; otherwise _account holds the -a value or
      // the current identity, which ProcessOperationArgs fills in for list.
      if (!accounts.ContainsKey(_account) && !_allAccounts)
      {
        Console.WriteLine(SystemMessage.Format("No credentials cached for Account {0}.", _account));
        return 1;
      }

      if (_allAccounts)
        ListAllAccounts(accounts);
      else
        ListOneAccount(accounts, _account);

      return 0;
    }

    private static void ListAllAccounts(ReadOnlyDictionary<string, IEnumerable<string>> accounts)
    {
      foreach (var account in accounts.Keys)
        ListOneAccount(accounts, account);
    }

    /// <summary>
    /// Prints a header and then the destinations recorded for the account, one indented line each;
    /// an account missing from the map prints "none found" instead.
    /// </summary>
    private static void ListOneAccount(ReadOnlyDictionary<string, IEnumerable<string>> accounts, string account)
    {
      Console.WriteLine(SystemMessage.Format("Credentials cached for Account {0} resolve to these destinations:",
        account));
      IEnumerable<string> queues;
      if (!accounts.TryGetValue(account, out queues))
      {
        Console.WriteLine(SystemMessage.Format("none found"));
        return;
      }

      foreach (string queue in queues)
      {
        Console.WriteLine(@"    {0}", queue);
      }
    }

    /// <summary>
    /// Resolves the queue name to its cluster configuration and then lists the accounts cached for
    /// that configuration, not for the queue itself; a null queue list becomes an exception.
    /// </summary>
    private static int ListCredentialsForQueue(string queue)
    {
      var configuration = ConfigurationServicesAdvanced.CreateNative();
      var configuredQueues = configuration.GetConfiguredQueues(false);
      if (configuredQueues == null)
      {
        throw new InvalidOperationException("Configured Queues list is null");
      }
      // SingleOrDefault throws InvalidOperationException when more than one configured queue has
      // this name.
      var clusterConfigName = configuredQueues.SingleOrDefault(cq => cq.Name == queue).ClusterConfigurationName;
      var accounts = configuration.GetCredentialsForDestination(clusterConfigName);
      if (accounts.Count == 0)
      {
        Console.WriteLine(SystemMessage.Format("No credentials cached for Cluster Configuration {0}.", clusterConfigName));
        return 1;
      }

      Console.WriteLine(SystemMessage.Format("Credentials cached for Cluster Configuration {0} as:", clusterConfigName));
      foreach (var account in accounts)
      {
        Console.WriteLine(@"    {0}", account);
      }
      return 0;
    }

    /// <summary>
    /// With -all each cached account is removed in turn; otherwise only _account is removed.
    /// </summary>
    private int RemoveCredentials()
    {
      if (_allAccounts)
      {
        var configurationServices = ConfigurationServicesAdvanced.CreateNative() as IConfigurationServicesAdvanced;
        if (configurationServices == null)
        {
          throw new InvalidOperationException("ConfigurationServices not created");
        }
        var credentialCache = CredentialCacheFactory.GetCredentialCache();
        // ToList copies the account names first, so the loop works on a fixed list while each
        // account's entries are removed.
        foreach (var account in configurationServices.GetCachedAccounts().Keys.ToList())
        {
          Console.WriteLine(SystemMessage.Format("Removing credentials cached for {0}", account));
          credentialCache.RemoveAllPasswordEntriesForAccount(account);
        }
        return 0;
      }
      Console.WriteLine(SystemMessage.Format("Removing credentials cached for {0}", _account));
      CredentialCacheFactory.GetCredentialCache().RemoveAllPasswordEntriesForAccount(_account);
      return 0;
    }

    /// <summary>
    /// Returns 0 when the configuration services accept the credentials for _queue, which the
    /// message says also covers queues that need none; otherwise it returns 1 without printing
    /// anything.
    /// </summary>
    private int ValidateCredentials()
    {
      var configuration = ConfigurationServicesAdvanced.CreateNative();
      if (configuration.ValidateCredentials(_queue, _launchProxy, false))
      {
        Console.WriteLine(SystemMessage.Format("Credentials are valid for target Queue (or not needed)."));
        return 0;
      }
      return 1;
    }

    /// <summary>
    /// Caches the typed password for _queue alone, or passes an empty list when no queue was given,
    /// which the usage text describes as all queues.
    /// </summary>
    private int CacheCredentials()
    {
      Console.WriteLine(SystemMessage.Format("Caching password for: {0} ", _account));
      SecureStringWrapper password = ReadPassword(_account);
      try
      {
        var configuration = ConfigurationServicesAdvanced.CreateNative();
        configuration.CacheCredentials(string.IsNullOrEmpty(_queue) ? new List<string>() : new List<string>() { _queue }, 
          _account, password);
      }
      finally
      {
        // The finally block disposes the password even when caching throws; the exception still
        // reaches ExecuteOperation.
        if (password != null) password.Dispose();
      }
      return 0;
    }

    /// <summary>
    /// Reads keys without echo until Enter or Escape, appending each other key's character to the
    /// wrapper and drawing one asterisk per character. Escape ends input the same way Enter does
    /// and keeps what was typed. The returned wrapper belongs to the caller, who must dispose it;
    /// PortalCommand does so with a using block.
    /// </summary>
    internal static SecureStringWrapper ReadPassword(string account)
    {
      var password = new SecureStringWrapper(false);

      var stopReadingKeysList = new List<ConsoleKey> { ConsoleKey.Enter, ConsoleKey.Escape };

      Console.WriteLine(SystemMessage.Format("Enter password: "));
      ConsoleKeyInfo key;
      // Counts the asterisks drawn, so backspace never moves the cursor left of where input began;
      // for example, typing "ab" and then pressing backspace three times erases two asterisks and
      // leaves charCount at 0.
      int charCount = 0;
      do
      {
        // Ignore any key out of range.
        key = Console.ReadKey(true);
        if (!stopReadingKeysList.Contains(key.Key))
        {
          // Handle backspace  
          if (key.Key == ConsoleKey.Backspace)
          {
            password.RemoveLastChar();
            if (charCount > 0)
            {
              //need to shift back, write blank over '*,shift back again
              Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
              Console.Write(' ');
              // Writing the blank moved the cursor forward, so it is moved back again to where the
              // next asterisk belongs.
              Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
              charCount--;
            }
          }
          else
          {
            password.AppendChar(key.KeyChar);
            // Print asterisk
            Console.Write('*');
            charCount++;
          }
        }
      } while (!stopReadingKeysList.Contains(key.Key));

      Console.WriteLine();

      password.MakeReadOnly();
      
      return password;
    }

    /// <summary>
    /// Maps Args[1] to one operation flag, accepting full names or one-letter forms except for
    /// clear. It returns false only when no operation is given, leaving _showUsage set, and throws
    /// for an unknown word.
    /// </summary>
    private bool ProcessOperation()
    {
      if (Args.Length < 2)
      {
        _showUsage = true;
        return false;
      }
      if (Args[1].Equals("cache") || Args[1].Equals("c"))
      {
        _cache = true;
      }
      else if (Args[1].Equals("validate") || Args[1].Equals("v"))
      {
        _validate = true;
      }
      else if (Args[1].Equals("list") || Args[1].Equals("l"))
      {
        _list = true;
      }
      else if (Args[1].Equals("clear"))
      {
        _clear = true;
      }
      else
      {
        throw new ArgumentException(SystemMessage.Format("Unknown operation {0}", Args[1]));
      }
      return true;
    }

    /// <inheritdoc/>
    protected override void ProcessOperationArgs()
    {
      if (!ProcessOperation())
      {
        return;
      }

      // Options start at index 2. Options that take a value advance i past that value, and a value
      // that is missing or begins with '-' is rejected.
      for (int i = 2; i < Args.Length; i += 1)
      {
        // -a is accepted only for cache, list and clear; with validate it falls through to the
        // unexpected-argument error, as -l does outside validate and -all outside list and clear.
        if (Args[i].Equals("-a") && (_cache || _list || _clear))
        {
        i++;
          if (i == Args.Length || Args[i].StartsWith("-"))
          {
            throw new ArgumentException(SystemMessage.Format("Expected account name argument."));
          }
          _account = Args[i];
        }
        else if (Args[i].Equals("-rq"))
        {
          i++;
          if (i == Args.Length || Args[i].StartsWith("-"))
          {
            throw new ArgumentException(SystemMessage.Format("Expected queue name argument."));
          }
          _queue = Args[i];
        }
        else if (Args[i].Equals("-l") && _validate)
        {
          _launchProxy = true;
        }
        else if (Args[i].Equals("-all") && (_list || _clear))
        {
          _allAccounts = true;
        }
        else
        {
          throw new ArgumentException(SystemMessage.Format("Unexpected argument {0}", Args[i]));
        }
      }
      // This check runs before the account default below, so only an explicit -a conflicts with
      // -rq when listing.
      if (_list && !string.IsNullOrEmpty(_queue) && !string.IsNullOrEmpty(_account))
      {
        throw new ArgumentException(SystemMessage.Format("Queue name and account are mutually exclusive arguments."));
      }

      // Cache and list default to the current identity; clear and validate do not.
      if (string.IsNullOrEmpty(_account) && (_cache || _list))
      {
        //Current user name is assumed if not specified for cache and listing.
        _account = IdentityHelper.CurrentIdentity;
      }
      if (string.IsNullOrEmpty(_queue) && _validate)
      {
        throw new ArgumentException(SystemMessage.Format("Queue name is required for credential validation."));
      }
    }

    /// <inheritdoc/>
    protected override void PrintOperationUsage()
    {
      // The short forms in this text match the ones ProcessOperation accepts.
      Console.WriteLine(@"
Cache the passwords for use by the currently logged in user.

Usage: rsm.exe creds operator arguments 

where operator:
    c[ache] [-a account] [-rq queue]
    v[alidate] -rq queue [-l]
    l[ist] [-a account | -rq queue | -all]
    clear [-a account|-all] 

    where:
       -a account: Account name to be used.  Default is current account
       -rq queue:  Target RSM queue for credentials.  For caching, default is all queues.
       -l:         Launch UserProxy after validation. (Validation only)
       -all:       List or clear credentials for all accounts
");
    }
  }
}
