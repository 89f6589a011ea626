/*
 * Reads terms from one SharePoint managed metadata term set through the client object model.
 * Create loads the taxonomy session, term store and term set in one round trip and passes them to
 * the private constructor. Later calls reuse that term set and ClientContext. Each lookup builds a
 * query and runs it on the context, then returns SPTerm models or a single Term, throwing when a
 * single-term lookup finds nothing. Disposing the client disposes the ClientContext it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PriraTor.Connectors.Sdk.Core;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

using PriraTor.Connectors.SharePoint2016.Library.Taxonomy;

namespace PriraTor.Connectors.SharePoint2016.Library
{
    public class TaxonomyClient : IDisposable
    {
        private const string INVALID_CHARS_REGEX = "[;\"<>|&\\t]";

        private bool _isDisposed;

        private IContextBase Logger { get; }

        private ClientContext Context { get; }

        private TaxonomySession Session { get; }

        private TermStore TermStore { get; }

        private TermSet TermSet { get; }

        private TaxonomyClient(IContextBase logger, ClientContext context, TaxonomySession session, TermStore term_store, TermSet term_set)
        {
            Logger = logger;
            Context = context;
            Session = TaxonomySession.GetTaxonomySession(context);
            TermStore = term_store;
            TermSet = term_set;
        }

        internal static TaxonomyClient Create(IContextBase logger, ClientContext context, Guid term_store_id, Guid term_set_id)
        {
            logger.LogDebugMessage(LogLevel.Trace, $"Getting TaxonomySession");
            TaxonomySession session = TaxonomySession.GetTaxonomySession(context);

            logger.LogDebugMessage(LogLevel.Trace, $"Getting TermStore: {term_store_id}");
            TermStore term_store = session.TermStores.GetById(term_store_id);

            logger.LogDebugMessage(LogLevel.Trace, $"Getting TermSet: {term_set_id}");
            TermSet term_set = term_store.GetTermSet(term_set_id);

            context.Load(session);
            context.Load(term_store);
            context.Load(term_set);
            context.ExecuteQuery();

            return new TaxonomyClient(logger, context, session, term_store, term_set);
        }

        /// <summary>
        /// Gets root terms in term set.
        /// </summary>
        /// <returns>
        /// An array of SPTerm.
        /// </returns>
        public IEnumerable<SPTerm> GetRootTerms()
        {
            Logger.LogDebugMessage(LogLevel.Trace, $"Getting root terms from term set: TermStoreId={TermSet.Id}");
            // Terms are read from the term set loaded by Create, so each call runs one query
            // against it.
            return QueryTermCollection(TermSet.Terms);
        }

        /// <summary>
        /// Gets child terms of a term. Term set is already retrieved before.
        /// </summary>
        /// <param name="term_id">The term identifier.</param>
        /// <returns>
        /// An array of SPTerm.
        /// </returns>
        public IEnumerable<SPTerm> GetChildTerms(Guid term_id)
        {
            Logger.LogDebugMessage(LogLevel.Trace, $"Getting child terms from term: TermId={term_id}");
            // The parent term is not loaded on its own; its child collection is fetched in the
            // same query that QueryTermCollection runs.
            var term = TermSet.GetTerm(term_id);
            return QueryTermCollection(term.Terms);
        }

        internal Term GetTermByLabelAndId(string term_label_and_id)
        {
            Logger.LogDebugMessage(LogLevel.Trace, "Getting term by label and id: " + term_label_and_id);

            // The id is the text after the last pipe; e.g.
            // Sales|5f1c2d3e-0000-0000-0000-000000000001 gives that GUID. With no pipe,
            // LastIndexOf gives -1, so the whole string is parsed, and a non-GUID throws
            // FormatException.
            int pos = term_label_and_id.LastIndexOf('|') + 1;
            Guid term_id = Guid.Parse(term_label_and_id.Substring(pos));
            Term first = TermSet.GetTerm(term_id);

            Context.Load(first);
            Context.ExecuteQuery();

            // An id not in the term set still loads, but as a null server object, so that case is
            // checked here and turned into an exception.
            if (first.ServerObjectIsNull == true)
            {
                throw new Exception($"Unable to load term: {term_label_and_id}");
            }

            Logger.LogDebugMessage(LogLevel.Trace, "Found term: " + first.PathOfTerm);

            return first;
        }

        internal Term GetTermByLabel(string term_label)
        {
            Logger.LogDebugMessage(LogLevel.Trace, "Getting term by label: " + term_label);

            // The match is exact on any label, not only the default label, and it returns at most
            // one term, leaving out terms that are not available for tagging.
            LabelMatchInformation label_information = new LabelMatchInformation(Context)
            {
                TermLabel = term_label,
                DefaultLabelOnly = false,
                StringMatchOption = StringMatchOption.ExactMatch,
                ResultCollectionSize = 1,
                TrimUnavailable = true
            };

            TermCollection collection = TermSet.GetTerms(label_information);

            Context.Load(collection);
            Context.ExecuteQuery();

            if (collection.Any())
            {
                Logger.LogDebugMessage(LogLevel.Trace, "Found term: " + collection.First().PathOfTerm);
                return collection.First();
            }

            throw new Exception("Unable to load term: " + term_label);
        }

        private IEnumerable<SPTerm> QueryTermCollection(TermCollection collection)
        {
            // Deprecated terms are filtered on the server, and each term comes with its labels and
            // path, which the SPTerm conversion reads.
            var terms_query = Context.LoadQuery<Term>(collection
                .Where(term => !term.IsDeprecated)
                .IncludeWithDefaultProperties(
                    term => term.Labels,
                    term => term.PathOfTerm)
            );

            // LoadQuery only fills its result once the query runs, so this call has to come before
            // the conversion.
            Session.Context.ExecuteQuery();

            return ConvertTermsToModels(terms_query);
        }

        private IEnumerable<SPTerm> ConvertTermsToModels(IEnumerable<Term> collection)
        {
            // ToArray converts the terms at once, so the returned sequence does not depend on the
            // context later.
            return collection.Select((term) =>
            {
                return new SPTerm(term, TermSet.Id);
            }).ToArray();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing, and the context is disposed only on
            // the explicit path, not from a finalizer.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Context.Dispose();
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
