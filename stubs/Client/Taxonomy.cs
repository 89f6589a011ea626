// Stand-in for the SharePoint client runtime's taxonomy part (Microsoft.SharePoint.Client.Taxonomy),
// written from this library's calls: each member is a step of the query path that Client.cs sends.
using System;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public enum StringMatchOption { StartsWith, ExactMatch }

    public class TaxonomySession : ClientObject
    {
        public static TaxonomySession GetTaxonomySession(ClientContext context)
        {
            return new TaxonomySession { Context = context, Path = "taxonomySession" };
        }

        public TermStoreCollection TermStores => Child<TermStoreCollection>("termStores");
    }

    public class TermStoreCollection : ClientObjectCollection<TermStore>
    {
        public TermStore GetById(Guid id)
        {
            return Child<TermStore>(Call("getById", id));
        }
    }

    public class TermStore : ClientObject
    {
        public TermSet GetTermSet(Guid id)
        {
            return Child<TermSet>(Call("getTermSet", id));
        }
    }

    public class TermSet : ClientObject
    {
        public Guid Id => Get<Guid>("Id");

        public TermCollection Terms => Child<TermCollection>("terms");

        public Term GetTerm(Guid id)
        {
            return Child<Term>(Call("getTerm", id));
        }

        public TermCollection GetTerms(LabelMatchInformation label_information)
        {
            // Only TermLabel and ResultCollectionSize go into the query, so DefaultLabelOnly,
            // StringMatchOption and TrimUnavailable have no effect in this stub, unlike the client
            // runtime, where they shape which labels match.
            return Child<TermCollection>(Call("getTerms", label_information.TermLabel, label_information.ResultCollectionSize));
        }
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
    }

    public class Term : ClientObject
    {
        public Guid Id => Get<Guid>("Id");

        public string Name => Get<string>("Name");

        public bool IsDeprecated => Get<bool>("IsDeprecated");

        public string PathOfTerm => Get<string>("PathOfTerm");

        public LabelCollection Labels => Child<LabelCollection>("labels", "Labels");

        public TermCollection Terms => Child<TermCollection>("terms");
    }

    public class LabelCollection : ClientObjectCollection<Label>
    {
    }

    public class Label : ClientObject
    {
        public string Value => Get<string>("Value");
    }

    /// <summary>
    /// What GetTerms matches: the site matches any label exactly and gives at most
    /// ResultCollectionSize terms.
    /// </summary>
    public class LabelMatchInformation
    {
        public LabelMatchInformation(ClientContext context)
        {
        }

        public string TermLabel { get; set; }

        public bool DefaultLabelOnly { get; set; }

        public StringMatchOption StringMatchOption { get; set; }

        public int ResultCollectionSize { get; set; }

        public bool TrimUnavailable { get; set; }
    }
}
