/*
 * Tests the SharePoint connector library in two groups: library checks that need no server, and
 * checks that connect to a local site server shared by one test class. The fixture picks a free
 * loopback port, builds the site URL from it, and hands the server to SiteTests through its
 * constructor. Each site test connects through ConnectionManager.Create with settings built by a
 * helper. Refused connections are caught as ConnectionException and judged by status code or
 * message. The server's Offline flag is shared state that must be reset so later tests can still
 * connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Microsoft.SharePoint.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.SharePoint2016.Library;
using PriraTor.Connectors.SharePoint2016.Library.Taxonomy;
using SharePointSite;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Implements IContext for tests by keeping formatted debug messages in memory and ignoring
    /// exceptions, so a test can count what the code under test logged.
    /// </summary>
    internal class TestContext : IContext
    {
        public List<string> Lines { get; } = new List<string>();

        public void LogDebugMessage(LogLevel level, string message, params object[] args)
        {
            // The level is dropped and only the formatted text is kept, so tests match lines by
            // their text alone.
            Lines.Add(string.Format(message, args));
        }

        /// <summary>
        /// Exceptions are discarded, so a test sees failures only through thrown exceptions or
        /// logged lines.
        /// </summary>
        public void LogException(LogLevel level, Exception exception, bool is_fatal)
        {
        }
    }

    public class LibraryTests
    {
        [Fact]
        public void DocumentPermissionSplitsTheMemberName()
        {
            // A backslash-separated name is split at the backslash: the part before it becomes
            // GroupName and the part after it becomes UserName.
            var with_domain = new DocumentPermission(@"CORP\jsmith", new string[0]);
            Assert.Equal("CORP", with_domain.GroupName);
            Assert.Equal("jsmith", with_domain.UserName);

            // Without a backslash the whole name becomes GroupName and UserName is the empty
            // string.
            var without_domain = new DocumentPermission("Approvers", new string[0]);
            Assert.Equal("Approvers", without_domain.GroupName);
            Assert.Equal("", without_domain.UserName);
        }

        [Fact]
        public void IsSharePointOnlineTellsOnlineSitesFromOnPremisesOnes()
        {
            // The two contexts differ only in their URLs, so the expected results show that the
            // check depends on the site URL.
            Assert.True(new ClientContext(new Uri("https://tenant.sharepoint.com/sites/a")).IsSharePointOnline());
            Assert.False(new ClientContext(new Uri("http://intranet.corp/sites/a")).IsSharePointOnline());
        }

        [Fact]
        public void AzureADApplicationIdAndScopeTakeSchemeAndHostOnly()
        {
            Assert.Equal("https://portal.corp", AzureADAuthorisationProvider.GetApplicationIdFromUrl("https://portal.corp:8443/sites/a/"));
            Assert.Equal("https://portal.corp/.default", AzureADAuthorisationProvider.GetApplicationDefaultScopeFromUrl("https://portal.corp:8443/sites/a/"));
        }

        [Fact]
        public void CreateRefusesABlankSiteAndCompletesABareHostName()
        {
            // An empty SiteUrl is refused with SiteNotFound.
            var blank = Assert.Throws<ConnectionException>(() => ConnectionManager.Create(new TestContext(), new ConnectionSettings { SiteUrl = "" }));
            Assert.Equal(StatusCodes.SiteNotFound, blank.StatusCode);

            // The settings object is kept in a variable because Create writes the completed URL
            // back into it, and the test reads that URL afterwards.
            var settings = new ConnectionSettings { SiteUrl = "localhost" };
            var unreachable = Assert.Throws<ConnectionException>(() => ConnectionManager.Create(new TestContext(), settings));
            Assert.Equal(StatusCodes.SiteNotFound, unreachable.StatusCode);
            // "localhost" gains the http scheme and a trailing slash even though the connection
            // fails, so the URL is rewritten before the failure is raised.
            Assert.Equal("http://localhost/", settings.SiteUrl);
        }
    }

    /// <summary>
    /// Starts the stand-in site from its data file on a free port.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public SiteFixture()
        {
            // Port 0 lets the operating system choose a free port, and the listener is stopped at
            // once so SiteServer can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The site data comes from site.json next to the test assembly. The URL ends with a
            // slash so tests can append page paths such as "SitePages/Home.aspx" directly.
            Site = new SiteServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.json"), $"http://127.0.0.1:{port}/sites/capture/");
        }

        public SiteServer Site { get; }

        /// <summary>
        /// xUnit disposes the class fixture after the last test of SiteTests, which shuts the
        /// server down.
        /// </summary>
        public void Dispose()
        {
            Site.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one SiteFixture for all tests in this class, so every test shares one server
    /// and its Offline flag.
    /// </summary>
    public class SiteTests : IClassFixture<SiteFixture>
    {
        private static readonly Guid TERM_STORE_ID = new Guid("55a66971-9ee2-44a1-869a-e33e364131c7");
        private static readonly Guid TERM_SET_ID = new Guid("05ea8b84-6333-46f6-b86a-e1356ff1cb88");

        private readonly SiteServer _site;

        public SiteTests(SiteFixture fixture)
        {
            _site = fixture.Site;
        }

        /// <summary>
        /// By default this signs in with Windows credentials the site data accepts. A null site_url
        /// falls back to the server URL, and a null context gets a fresh recording context.
        /// </summary>
        private SharePointClient Connect(SignInMethod sign_in_method = SignInMethod.WindowsCredentials, string user_name = @"corp\ann", string password = "ann-pass", string site_url = null, TestContext context = null)
        {
            var settings = new ConnectionSettings { SiteUrl = site_url ?? _site.Url, SignInMethod = sign_in_method, UserName = user_name, Password = password };
            return ConnectionManager.Create(context ?? new TestContext(), settings);
        }

        /// <summary>
        /// Requires Connect to throw ConnectionException and returns it so the caller can inspect
        /// StatusCode or Message.
        /// </summary>
        private ConnectionException Refused(SignInMethod sign_in_method = SignInMethod.WindowsCredentials, string user_name = @"corp\ann", string password = "ann-pass", string site_url = null, TestContext context = null)
        {
            return Assert.Throws<ConnectionException>(() => Connect(sign_in_method, user_name, password, site_url, context));
        }

        private ConnectionException RefusedOffline(SignInMethod sign_in_method, TestContext context)
        {
            // The finally block resets Offline even when the connect does not fail as expected.
            // Without it, later tests sharing the fixture would find the site unreachable.
            _site.Offline = true;
            try
            {
                return Refused(sign_in_method, context: context);
            }
            finally
            {
                _site.Offline = false;
            }
        }

        [Fact]
        public void WindowsCredentialsConnectAndGiveTheWebUrlOfAPage()
        {
            Assert.Equal(_site.Url, Connect().WebUrlFromPageUrl(_site.Url + "SitePages/Home.aspx"));
        }

        [Fact]
        public void RefusedConnectionsMapToStatusCodes()
        {
            // The four failures map to four codes: a wrong password gives AccessDenied, a second
            // account with its own password gives Forbidden, another site path gives SiteNotFound,
            // and an offline server gives ServiceUnavailable.
            Assert.Equal(StatusCodes.AccessDenied, Refused(password: "wrong").StatusCode);
            Assert.Equal(StatusCodes.Forbidden, Refused(user_name: @"corp\dan", password: "dan-pass").StatusCode);
            Assert.Equal(StatusCodes.SiteNotFound, Refused(site_url: _site.Url.Replace("capture", "other")).StatusCode);
            Assert.Equal(StatusCodes.ServiceUnavailable, RefusedOffline(SignInMethod.WindowsCredentials, null).StatusCode);
        }

        [Fact]
        public void ClaimsLoginSignsInOnceThenUsesTheStoredCookies()
        {
            var context = new TestContext();
            // With the server offline, the web login fails and surfaces as the message "Login
            // cancelled".
            Assert.Equal("Login cancelled", RefusedOffline(SignInMethod.ClaimsWebLogin, context).Message);

            Connect(SignInMethod.ClaimsWebLogin, context: context);
            Connect(SignInMethod.ClaimsWebLogin, context: context);
            // Three connects share one context but only two form lines are expected, so the last
            // connect must reuse the stored cookies instead of showing the form again.
            Assert.Equal(2, context.Lines.Count(line => line.StartsWith("Showing the login form")));
        }

        [Fact]
        public void OAuthConnectsWithABearerTokenForTheSite()
        {
            // OAuth is given a null user name and password, so the connection must succeed without
            // them.
            Assert.Equal(_site.Url, Connect(SignInMethod.OAuth, null, null).WebUrlFromPageUrl(_site.Url));
        }

        [Fact]
        public void SearchGivesTheMembersOfTheAskedKindsUpToTheMaximum()
        {
            using (PeopleSearcher searcher = Connect().CreatePeopleSearcher())
            {
                // The local function reuses one searcher and sets both flags on every call so
                // earlier settings don't carry over. Results become "key|display text" strings for
                // comparison.
                string[] Search(bool include_users, bool include_groups, int max_results)
                {
                    searcher.IncludeUsers = include_users;
                    searcher.IncludeGroups = include_groups;
                    return searcher.Search("arch", max_results).Select(member => $"{member.Key}|{member.DisplayText}").ToArray();
                }

                Assert.Equal(new[] { @"corp\ann|Ann Archer", @"corp\carol|Carol Archer" }, Search(true, false, 10));
                Assert.Equal(new[] { "Capture Archivists|Capture Archivists" }, Search(false, true, 10));
                // Both kinds together give the two users plus the one group, and a maximum of 2
                // cuts that list to two entries.
                Assert.Equal(3, Search(true, true, 10).Length);
                Assert.Equal(2, Search(true, true, 2).Length);
            }
        }

        [Fact]
        public void ParentGroupRestrictsTheSearchToItsMembers()
        {
            using (PeopleSearcher searcher = Connect().CreatePeopleSearcher())
            {
                searcher.IncludeUsers = true;
                // Setting ParentGroup narrows the matches to that group's members, so only one of
                // the two matching users remains.
                searcher.ParentGroup = "Capture Members";
                Assert.Equal(new[] { @"corp\ann" }, searcher.Search("arch", 10).Select(member => member.Key));

                // The setter itself throws ServerException for an unknown group, before any search
                // is run.
                Assert.Throws<ServerException>(() => searcher.ParentGroup = "Nobody");
            }
        }

        [Fact]
        public void EnsureUserGivesKnownLoginsAndNullForOthers()
        {
            using (PeopleSearcher searcher = Connect().CreatePeopleSearcher())
            {
                MemberInfo bob = searcher.EnsureUser(@"corp\bob");
                Assert.Equal(@"corp\bob", bob.Key);
                Assert.Equal("Bob Baker", bob.DisplayText);

                // An unknown login yields null rather than an exception.
                Assert.Null(searcher.EnsureUser(@"corp\zed"));
            }
        }

        [Fact]
        public void TaxonomyClientReadsTheTermsOfATermSet()
        {
            SharePointClient client = Connect();
            // The taxonomy client is disposed at the end of the block, while the same
            // SharePointClient is reused afterwards.
            using (TaxonomyClient taxonomy = client.CreateTaxonomyClient(TERM_STORE_ID, TERM_SET_ID))
            {
                SPTerm[] roots = taxonomy.GetRootTerms().ToArray();
                // PathOfTerm joins term names from the root with semicolons, so root terms show
                // one name and children read like "Finance;Payroll".
                Assert.Equal(new[] { "Finance", "Sales" }, roots.Select(term => term.PathOfTerm));
                Assert.Equal(new[] { "Finance", "Accounts" }, roots[0].Labels);
                Assert.All(roots, term => Assert.Equal(TERM_SET_ID, term.TermSetId));

                Assert.Equal(new[] { "Finance;Payroll", "Finance;Invoices" }, taxonomy.GetChildTerms(roots[0].Id).Select(term => term.PathOfTerm));
            }

            // A new random term set id is not in the store, so creating the client throws
            // ServerException at once rather than on the first read.
            Assert.Throws<ServerException>(() => client.CreateTaxonomyClient(TERM_STORE_ID, Guid.NewGuid()));
        }
    }
}
