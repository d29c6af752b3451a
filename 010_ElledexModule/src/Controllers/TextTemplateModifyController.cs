/*
 * Keeps task entries in step with a text template when the template is edited. When the template's
 * object space commits, the old and new template text are split into lines and compared with a
 * one-line lookahead, which yields insert, delete and replace changes. If uncompleted task entries
 * created from this template contain any removed or changed line, the commit is cancelled and the
 * user is asked to confirm. On confirmation, each entry's HTML is rewritten: removed lines are
 * struck through in a template-history span, new lines are added, and then the commit is repeated.
 * _oldText is the baseline for the comparison, and the pending fields carry the result into the
 * confirmation callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;
using HtmlAgilityPack;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    public class TextTemplateModifyController : BusinessObjectDetailViewController<TextTemplate>
    {
        enum ChangeType
        {
            Replace,
            Insert,
            Delete
        }

        /// <summary>
        /// The action is never run, because TargetObjectsCriteria "False" disables it for every
        /// object. It serves only as a switch: when it is inactive, OnActivated does not register
        /// the commit hook.
        /// </summary>
        private readonly SimpleAction TextTemplateModifyAction;
        /// <summary>
        /// Template text as last loaded or committed. It is the baseline for the next comparison in
        /// OnCommitting and is reset whenever the current object changes.
        /// </summary>
        private string _oldText;

        // Changes computed on commit, applied after user confirmation
        private List<LineChange> _pendingChanges;
        /// <summary>
        /// Entries loaded in OnCommitting and rewritten in the confirmation callback. Both pending
        /// fields are cleared on OK and on Cancel.
        /// </summary>
        private IList<TaskEntry> _pendingEntries;

        /// <summary>
        /// One step of the line comparison. Index is the old-line position for Replace and Delete
        /// and the new-line position for Insert. PreviousText and NextText are set only for inserts
        /// and anchor the new line in an entry.
        /// </summary>
        sealed class LineChange
        {
            public ChangeType Type { get; set; }
            public string OldText { get; set; }
            public string NewText { get; set; }
            public int Index { get; set; }
            public string PreviousText { get; set; }
            public string NextText { get; set; }
        }

        public TextTemplateModifyController()
            : base()
        {
            TextTemplateModifyAction = new SimpleAction(this, GetType().Name.GetActionID("TextTemplateModifyAction"), PredefinedCategory.Unspecified)
            {
                TargetObjectsCriteria = "False"
            };
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Check if this action is Active in every processed View
            if (!TextTemplateModifyAction.Active)
            {
                return;
            }
            // Hooking Committing lets the controller inspect the template text before it is saved
            // and cancel the save when entries need confirming.
            ObjectSpace.Committing += OnCommitting;
        }

        protected override void OnDeactivated()
        {
            ObjectSpace.Committing -= OnCommitting;
            base.OnDeactivated();
        }

        protected override void OnCurrentObjectChanged(DetailView view, CurrentObjectChangedEventArgs<TextTemplate> args)
        {
            base.OnCurrentObjectChanged(view, args);
            if (CurrentObject != null)
            {
                _oldText = CurrentObject.Text;
            }
        }

        /// <summary>
        /// Returns the visible text lines of an HTML string, or an empty list for blank input.
        /// Template-history spans are removed first. When p, div or li elements exist, each
        /// non-blank element text is one line; otherwise br tags become newlines and the plain text
        /// is split. Example: "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;&amp;amp; B&lt;/p&gt;" gives ["A",
        /// "&amp; B"].
        /// </summary>
        private List<string> ExtractLines(string html)
        {
            if (html.IsEmptyOrWhiteSpace())
            {
                return [];
            }

            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // remove template-history spans so they don't show up as lines
            var historySpans = doc.DocumentNode.SelectNodes("//span[@class='template-history']");
            foreach (var hs in historySpans ?? Enumerable.Empty<HtmlNode>())
            {
                hs.Remove();
            }

            var lines = new List<string>();

            var nodes = doc.DocumentNode.SelectNodes("//p|//div|//li");
            if (nodes != null)
            {
                // block-level approach
                foreach (var node in nodes)
                {
                    // DeEntitize decodes the entities so that lines compare as displayed text; for
                    // example "&amp;" becomes "&".
                    var text = HtmlEntity.DeEntitize(node.InnerText)?.Trim();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        lines.Add(text);
                    }
                }
            }
            else
            {
                // <br/>-based approach: replace <br/> with newlines in the InnerText, then split
                var brNodes = doc.DocumentNode.SelectNodes("//br");
                if (brNodes != null)
                {
                    foreach (var br in brNodes)
                    {
                        // Each br is replaced with a newline text node, so InnerText keeps the
                        // line breaks that the split below relies on.
                        br.ParentNode.ReplaceChild(doc.CreateTextNode(Environment.NewLine), br);
                    }
                }

                var text = HtmlEntity.DeEntitize(doc.DocumentNode.InnerText);
                lines.AddRange(text
                    .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim())
                    .Where(l => !string.IsNullOrWhiteSpace(l)));
            }

            return lines;
        }

        // text content of a node excluding template-history spans, because those are
        // inserted on each update and would otherwise break the matching of
        // replace/delete changes on applying them to the entries.
        private static string GetComparableText(HtmlNode node)
        {
            // Works on a clone, so removing the spans never changes the entry's document being
            // edited.
            var clone = node.Clone();
            var historySpans = clone.SelectNodes(".//span[@class='template-history']");
            foreach (var hs in historySpans ?? Enumerable.Empty<HtmlNode>())
            {
                hs.Remove();
            }
            return HtmlEntity.DeEntitize(clone.InnerText).Trim();
        }

        // Applies strikethrough/replacement changes to an HTML string.
        private string ApplyChanges(string html, List<LineChange> changes)
        {
            // Rewrites an entry's HTML with the given changes. Only p, div and li elements can be
            // matched; if there are none, the HTML is returned unchanged. Nodes are matched by
            // their text without history spans, and the first node whose text matches is used.
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // The node list is taken once, before any change, so nodes inserted by earlier changes
            // are never matched or used as anchors.
            var nodes = doc.DocumentNode.SelectNodes("//p|//div|//li")?.ToList();
            if (nodes == null || nodes.Count == 0)
            {
                return html;
            }

            foreach (var change in changes.OrderByDescending(x => x.Index)) // work bottom-up (highest index first) to avoid shifting indices
            {
                switch (change.Type)
                {
                    case ChangeType.Replace:
                        // ignore template-history spans (also nested within block elements) when matching,
                        // since they are maintained on each update and differ between template versions
                        var replNode = nodes.FirstOrDefault(x => GetComparableText(x).Equals(change.OldText));
                        if (replNode != null)
                        {
                            // The old line is kept struck through inside a template-history span,
                            // followed by a br and the new text. Both texts are entitized because
                            // they are written as HTML.
                            replNode.InnerHtml = @"<span class=""template-history""><s>" + HtmlEntity.Entitize(change.OldText) + @"</s></span><br/>" + HtmlEntity.Entitize(change.NewText);
                        }
                        break;
                    case ChangeType.Delete:
                        var delNode = nodes.FirstOrDefault(x => GetComparableText(x).Equals(change.OldText));
                        if (delNode != null)
                        {
                            delNode.InnerHtml = @"<span class=""template-history""><s>" + HtmlEntity.Entitize(change.OldText) + @"</s></span>";
                        }
                        break;
                    case ChangeType.Insert:
                        // The new line is always wrapped in a p. Its position is found by trying,
                        // in order: before the first node for index 0, after the node matching
                        // PreviousText, before the node matching NextText, after the last node
                        // when there is no NextText, and finally after the node at Index - 1.
                        var insertNode = HtmlNode.CreateNode("<p>" + HtmlEntity.Entitize(change.NewText) + "</p>");
                        if (change.Index == 0)
                        {
                            var firstNode = nodes.FirstOrDefault();
                            if (firstNode != null)
                            {
                                firstNode.ParentNode.InsertBefore(insertNode, firstNode);
                            }
                        }
                        else
                        {
                            HtmlNode refNode = nodes.FirstOrDefault(x => GetComparableText(x).Equals(change.PreviousText));
                            if (refNode != null)
                            {
                                refNode.ParentNode.InsertAfter(insertNode, refNode);
                            }
                            else
                            {
                                refNode = nodes.FirstOrDefault(x => GetComparableText(x).Equals(change.NextText));
                                if (refNode != null)
                                {
                                    refNode.ParentNode.InsertBefore(insertNode, refNode);
                                }
                                else if (change.NextText.IsEmptyOrWhiteSpace())
                                {
                                    // inserted at the end -> insert after the last node
                                    var lastNode = nodes.LastOrDefault();
                                    if (lastNode != null)
                                    {
                                        lastNode.ParentNode.InsertAfter(insertNode, lastNode);
                                    }
                                }
                                else if (change.Index - 1 >= 0 && change.Index - 1 < nodes.Count)
                                {
                                    // reference based on the index, adjusted to index
                                    refNode = nodes[change.Index - 1];
                                    refNode.ParentNode.InsertAfter(insertNode, refNode);
                                }
                            }
                        }
                        break;
                }
            }

            return doc.DocumentNode.InnerHtml;
        }

        // Criteria matching TaskEntries that were created from the given template (identified by
        // the TemplateId of TaskEntry) and whose Task is not completed. The removed lines are
        // matched in the entry text with and without HTML entity escaping, since they are
        // rendered entitized in the entries.
        private static CriteriaOperator GetCandidateEntriesCriteria(int templateOid, IEnumerable<string> oldTexts)
        {
            // Only entries whose TemplateIdTextTemplate equals the template's Oid and whose task
            // is not Completed qualify.
            CriteriaOperator criteria = CriteriaOperator.FromLambda<TaskEntry>(x => x.TemplateIdTextTemplate == templateOid && x.Task.Status != TaskStatus.Completed);
            // Each removed line is searched both raw and entitized, e.g. "A & B" and "A &amp; B".
            List<string> candidates = [.. oldTexts.Where(x => !x.IsEmptyOrWhiteSpace()).SelectMany(x => new[] { x, HtmlEntity.Entitize(x) })];
            // Inserts have no OldText, so when every change is an insert the list is empty and the
            // criteria match every uncompleted entry created from the template.
            if (candidates.Count == 0)
            {
                return criteria;
            }
            // An entry qualifies if its Text contains any candidate, raw or entitized.
            return CriteriaOperator.And(criteria, CriteriaOperator.Or(candidates.Select(text => CriteriaOperator.FromLambda<TaskEntry>(x => x.Text.Contains(text)))));
        }

        private void OnCommitting(object sender, CancelEventArgs e)
        {
            if (CurrentObject == null) return;
            string newText = CurrentObject.Text;
            // An unchanged text, compared ordinally, lets the commit through untouched.
            if (string.Equals(_oldText, newText, StringComparison.Ordinal)) return;

            List<string> oldLines = ExtractLines(_oldText);
            List<string> newLines = ExtractLines(newText);

            List<LineChange> changes = [];

            // i walks the old lines and j walks the new lines. A null o or n means that side has
            // run out, and the loop runs until both are used up.
            int i = 0, j = 0;
            while (i < oldLines.Count || j < newLines.Count)
            {
                string o = i < oldLines.Count ? oldLines[i] : null;
                string n = j < newLines.Count ? newLines[j] : null;

                if (string.Equals(o, n, StringComparison.Ordinal))
                {
                    i++; j++;
                    continue;
                }

                // Old line equals the next new line (or the old lines are used up), so n was inserted at position j.
                if (o is null || (i < oldLines.Count && j + 1 < newLines.Count && string.Equals(o, newLines[j + 1], StringComparison.Ordinal)))
                {
                    // insertion
                    changes.Add(new LineChange
                    {
                        Type = ChangeType.Insert,
                        NewText = n,
                        Index = j,
                        PreviousText = j > 0 ? newLines[j - 1] : null,
                        NextText = j + 1 < newLines.Count ? newLines[j + 1] : null
                    });
                    j++;
                    continue;
                }

                // Next old line equals the current new line (or the new lines are used up), so o was deleted.
                if (n is null || (i + 1 < oldLines.Count && string.Equals(oldLines[i + 1], n, StringComparison.Ordinal)))
                {
                    // deletion
                    changes.Add(new LineChange
                    {
                        Type = ChangeType.Delete,
                        OldText = o,
                        Index = i
                    });
                    i++;
                    continue;
                }

                // fallback replacement
                changes.Add(new LineChange
                {
                    Type = ChangeType.Replace,
                    OldText = o,
                    NewText = n,
                    Index = i
                });
                i++; j++;
            }

            // The baseline is updated before the popup, so the CommitChanges call in the OK
            // callback passes the equality check above and is not cancelled again. After Cancel, a
            // later save of the same text commits without asking again.
            _oldText = newText;

            if (changes.Count == 0)
            {
                return;
            }

            // compute affected task entries, based on all removed/changed lines
            var entriesCriteria = GetCandidateEntriesCriteria(CurrentObject.Oid, changes.Select(x => x.OldText));
            var entries = ObjectSpace.GetObjects<TaskEntry>(entriesCriteria);
            if (entries.Count == 0)
            {
                return;
            }

            _pendingChanges = changes;
            _pendingEntries = entries;
            // The commit is cancelled so that the template is saved together with the rewritten
            // entries once the user confirms; nothing is saved if the user cancels.
            e.Cancel = true; // abort the current commit and re-commit after the user confirmation
            Application.ShowInputPopupOKORCancel(
                () =>
                {
                    // Entries with blank text are skipped. The others are rewritten with all
                    // pending changes, and a single CommitChanges then saves the entries and the
                    // template together.
                    foreach (var te in _pendingEntries)
                    {
                        if (!te.Text.IsEmptyOrWhiteSpace())
                        {
                            te.Text = ApplyChanges(te.Text, _pendingChanges);
                        }
                    }
                    Application.ShowViewStrategy.ShowMessage($"{_pendingEntries.Count:N0} verknüpfte Vorgangseinträge erfolgreich aktualisiert.", InformationType.Success, 3000);
                    ObjectSpace.CommitChanges();
                    _pendingChanges = null;
                    _pendingEntries = null;
                },
                () =>
                {
                    _pendingChanges = null;
                    _pendingEntries = null;
                },
                $"{entries.Count:N0} verknüpfte Vorgangseinträge werden aktualisiert. Fortfahren?");
        }
    }

}
