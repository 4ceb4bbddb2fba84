/*
 * Builds a one-page flow document holding the recovery code, the business and till names, and
 * advice on keeping and using the key, then prints it on a printer the user picks. The page is
 * assembled first but only sized and printed after the user confirms the dialog, so cancelling
 * prints nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Prints the recovery code on paper. A paper copy survives anything that
/// happens to the computer itself, which is the point of keeping one.
/// </summary>
public static class RecoveryPrinter
{
    /// <returns><c>true</c> if the paper was printed; <c>false</c> if the printer dialog was cancelled.</returns>
    public static bool Print(string code, string business, string tillName)
    {
        var page = new FlowDocument
        {
            PagePadding = new Thickness(72),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 16
        };

        page.Blocks.Add(new Paragraph(new Run("Jaldevio Hospitality recovery key"))
        { FontSize = 28, FontWeight = FontWeights.Bold });

        // A blank or whitespace business name drops the dash: "Cafe" and "Till 1" give "Cafe -
        // Till 1", while "" and "Till 1" give "Till 1".
        page.Blocks.Add(new Paragraph(new Run(business +
            (string.IsNullOrWhiteSpace(business) ? "" : " - ") + tillName))
        { Foreground = Brushes.DimGray });

        page.Blocks.Add(new Paragraph(new Run(code))
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 34,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 30, 0, 30)
        });

        page.Blocks.Add(new Paragraph(new Run(
            "Keep this page somewhere safe, away from the computer (a locked drawer, " +
            "or with the owner). Do not keep it on the computer.")));

        page.Blocks.Add(new Paragraph(new Run(
            "If the computer breaks: install Jaldevio Hospitality on the new computer, plug in the USB " +
            "drive that holds the till's backups, choose \"Restore this till\" when the till first " +
            "opens, and type this key. The till comes back with its sales, staff PINs and shifts " +
            "that had not yet reached Jaldevio Books.")));

        page.Blocks.Add(new Paragraph(new Run(
            "Anyone with this key AND the backup drive can read the till's data. Making a " +
            "new key in Settings makes this one stop working.")) { Foreground = Brushes.DimGray });

        var dialog = new PrintDialog();
        // ShowDialog returns a nullable bool, so both cancel and a closed dialog count as not
        // printed.
        if (dialog.ShowDialog() != true) return false;

        // The page takes the chosen printer's printable area.
        page.PageHeight = dialog.PrintableAreaHeight;
        page.PageWidth = dialog.PrintableAreaWidth;
        // Setting the column width to the full width keeps the flow document in one column instead
        // of splitting it into several.
        page.ColumnWidth = dialog.PrintableAreaWidth;

        // The paginator splits the flow document into printed pages; the text names the job in the
        // print queue.
        dialog.PrintDocument(((IDocumentPaginatorSource)page).DocumentPaginator,
            "Jaldevio Hospitality recovery key");
        return true;
    }
}
