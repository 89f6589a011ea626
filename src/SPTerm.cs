using System;
using System.Linq;

using Microsoft.SharePoint.Client.Taxonomy;

namespace PriraTor.Connectors.SharePoint2016.Library.Taxonomy
{
    /// <summary>
    /// A term as TaxonomyClient loads it: its default properties, labels and path, tagged with the
    /// id of its term set.
    /// </summary>
    public class SPTerm
    {
        public SPTerm(Term term, Guid term_set_id)
        {
            Id = term.Id;
            Name = term.Name;
            Labels = term.Labels.Select(label => label.Value).ToArray();
            PathOfTerm = term.PathOfTerm;
            TermSetId = term_set_id;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string[] Labels { get; }

        public string PathOfTerm { get; }

        public Guid TermSetId { get; }
    }
}
