// Example host: plays the document-capture host's part, and no more, for the README's runs.
// Usage: Example.exe <site URL> <windows|claims|oauth> <user name|-> <password|-> <command> [arguments]
//   connect                                      prints the verified web URL
//   search <text> [users|groups|both] [max] [parent group]
//                                                prints the matching members, one a line
//   ensure <login>                               prints the member, or that none was found
//   terms <term store id> <term set id> [term id]
//                                                prints the root terms, or the term's children
using System;
using System.Collections.Generic;

using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.SharePoint2016.Library;

namespace Example
{
    /// <summary>
    /// The host's context: writes log lines to the console's error stream.
    /// </summary>
    internal class ConsoleContext : IContext
    {
        public void LogDebugMessage(LogLevel level, string message, params object[] args)
        {
            // The message goes through string.Format only when arguments were passed, so a message
            // that holds braces but comes with no arguments is written as it stands instead of
            // failing to parse.
            Console.Error.WriteLine($"{level}: " + (args.Length > 0 ? string.Format(message, args) : message));
        }

        public void LogException(LogLevel level, Exception exception, bool is_fatal)
        {
            Console.Error.WriteLine($"{level}: {exception.GetType().Name}: {exception.Message}");
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Arguments 0 to 3 are read before the try block. Any sign-in word other than claims
            // or oauth falls to Windows credentials, and - gives a null user name or password; for
            // Windows credentials, a blank user name means the process's own credentials.
            var settings = new ConnectionSettings
            {
                SiteUrl = args[0],
                SignInMethod = args[1] == "claims" ? SignInMethod.ClaimsWebLogin : args[1] == "oauth" ? SignInMethod.OAuth : SignInMethod.WindowsCredentials,
                UserName = args[2] == "-" ? null : args[2],
                Password = args[3] == "-" ? null : args[3]
            };
            // Optional arguments count from index 5 on. For example, site, method, user, password,
            // search, abc makes six items, so Argument(6, "both") gives both, Argument(7, "10")
            // gives 10 and Argument(8, null) gives null.
            string Argument(int index, string default_value) => args.Length > index ? args[index] : default_value;

            try
            {
                SharePointClient client = ConnectionManager.Create(new ConsoleContext(), settings);
                // With fewer than five arguments, args[4] throws inside the try block, so the
                // general catch reports it as an Error line with exit code 1.
                switch (args[4])
                {
                    case "connect":
                        // The site URL itself is passed as the page URL, so a working connection
                        // prints the URL of the site's own web.
                        Console.WriteLine(client.WebUrlFromPageUrl(settings.SiteUrl));
                        break;
                    case "search":
                        using (PeopleSearcher searcher = client.CreatePeopleSearcher())
                        {
                            string kinds = Argument(6, "both");
                            // Only the exact words users and groups narrow the search: users
                            // clears IncludeGroups, groups clears IncludeUsers, and any other word
                            // leaves both set.
                            searcher.IncludeUsers = kinds != "groups";
                            searcher.IncludeGroups = kinds != "users";
                            searcher.ParentGroup = Argument(8, null);
                            // A maximum that is not a number makes int.Parse throw, which the
                            // general catch turns into an Error line and exit code 1.
                            Print(searcher.Search(args[5], int.Parse(Argument(7, "10"))));
                        }
                        break;
                    case "ensure":
                        using (PeopleSearcher searcher = client.CreatePeopleSearcher())
                        {
                            MemberInfo member = searcher.EnsureUser(args[5]);
                            if (member == null)
                            {
                                Console.WriteLine($"No member was found for {args[5]}");
                                // Returning here still disposes the searcher, since the return
                                // leaves the using block.
                                return 1;
                            }
                            Print(new List<MemberInfo> { member });
                        }
                        break;
                    case "terms":
                        using (TaxonomyClient taxonomy = client.CreateTaxonomyClient(Guid.Parse(args[5]), Guid.Parse(args[6])))
                        {
                            // A term id as the eighth argument lists that term's children; without
                            // it, the term set's root terms are listed.
                            var terms = args.Length > 7 ? taxonomy.GetChildTerms(Guid.Parse(args[7])) : taxonomy.GetRootTerms();
                            foreach (var term in terms)
                            {
                                Console.WriteLine($"{term.Id}  {term.Name}  {term.PathOfTerm}");
                            }
                        }
                        break;
                    default:
                        Console.WriteLine($"Unknown command: {args[4]}");
                        // Exit codes are 0 on success, 1 for a failed call or a login with no
                        // member, and 2 for an unknown command.
                        return 2;
                }
                return 0;
            }
            catch (ConnectionException exception)
            {
                // ConnectionException is caught ahead of the general handler so that its status
                // code is printed; C# requires the more specific catch clause to come first.
                Console.WriteLine($"{exception.StatusCode}: {exception.Message}");
                return 1;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"Error: {exception.Message}");
                return 1;
            }
        }

        private static void Print(List<MemberInfo> members)
        {
            // A null list prints nothing instead of throwing.
            foreach (MemberInfo member in members ?? new List<MemberInfo>())
            {
                Console.WriteLine($"{member.Key}  {member.DisplayText}");
            }
        }
    }
}
