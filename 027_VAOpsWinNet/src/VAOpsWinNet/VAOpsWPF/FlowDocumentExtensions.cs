/*
 * Trims leading and trailing whitespace from a FlowDocument's visible text. It walks every block
 * depth-first in document order, through paragraphs, sections, list items and table cells, and
 * gathers each Run, including runs nested inside spans. It then trims only the first and last runs
 * that hold non-whitespace text. Blocks of other kinds and inlines other than Run or Span are
 * passed over.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

public static class FlowDocumentExtensions
{
    public static void TrimWhitespace(FlowDocument document)
    {
        if (document == null)
            return;

        var allRuns = new List<Run>();
        foreach (var block in document.Blocks)
        {
            CollectRuns(block, allRuns);
        }

        // Whitespace-only runs before the first text run or after the last one are left unchanged.
        // For example, runs ["  ", " Hello", "world  "] become ["  ", "Hello", "world"].
        if (allRuns.Count > 0)
        {
            var firstRun = allRuns.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Text));
            var lastRun = allRuns.LastOrDefault(r => !string.IsNullOrWhiteSpace(r.Text));

            if (firstRun != null)
                firstRun.Text = firstRun.Text.TrimStart();
            // When a single run holds all the non-blank text, it is trimmed on both sides. The
            // first branch then does not apply, because it would trim only the end.
            if (lastRun != null && lastRun != firstRun)
                lastRun.Text = lastRun.Text.TrimEnd();
            else if (firstRun != null && firstRun == lastRun)
                firstRun.Text = firstRun.Text.Trim();
        }
    }

    /// <summary>
    /// Appends to runs in document order, recursing into container blocks. Any other block type
    /// adds nothing.
    /// </summary>
    private static void CollectRuns(Block block, List<Run> runs)
    {
        if (block is Paragraph p)
            CollectRunsFromInlines(p.Inlines, runs);
        else if (block is Section s)
        {
            foreach (var b in s.Blocks)
                CollectRuns(b, runs);
        }
        else if (block is List l)
        {
            foreach (ListItem item in l.ListItems)
            {
                foreach (var b in item.Blocks)
                    CollectRuns(b, runs);
            }
        }
        else if (block is Table t)
        {
            foreach (TableRowGroup rg in t.RowGroups)
            {
                foreach (TableRow row in rg.Rows)
                {
                    foreach (TableCell cell in row.Cells)
                    {
                        foreach (var b in cell.Blocks)
                            CollectRuns(b, runs);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Span also covers its subclasses such as Bold, Italic and Hyperlink, so their runs are
    /// collected too.
    /// </summary>
    private static void CollectRunsFromInlines(InlineCollection inlines, List<Run> runs)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                runs.Add(run);
            }
            else if (inline is Span span)
            {
                CollectRunsFromInlines(span.Inlines, runs);
            }
        }
    }
}
