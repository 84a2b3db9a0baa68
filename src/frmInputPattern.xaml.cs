using System.IO;
using System.Linq;
using System.Windows;

namespace qb2;

public partial class frmInputPattern : Window
{
    public frmInputPattern()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false, so the caller should
    /// ignore Tag.
    /// </summary>
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are dropped, and the trimmed text is what the caller receives.
        string pattern = txtPattern.Text.Trim();

        // Validate the pattern
        if (IsValidPattern(pattern))
        {
            this.DialogResult = true;
            this.Tag = pattern; // Store pattern in Tag for the caller to access
            this.Close();
        }
        else
        {
            // The dialog stays open so the user can correct the text.
            lblNotValidPattern.Content = "Please enter a valid pattern (e.g., *.exe, *test*, file?.txt).";
        }
    }

    private bool IsValidPattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        // Check for invalid path characters (excluding wildcard characters)
        var invalidChars = Path.GetInvalidFileNameChars()
            .Where(c => c != '*' && c != '?');
        
        // Wildcards were removed from the list, so only other invalid file-name characters, such
        // as path separators, cause rejection here.
        if (pattern.IndexOfAny(invalidChars.ToArray()) >= 0)
        {
            return false;
        }

        // Check for reasonable pattern structure
        // Should have at least one wildcard character
        if (!pattern.Contains("*") && !pattern.Contains("?"))
        {
            return false;
        }

        // Avoid patterns that are too generic with no specificity
        if (pattern.Contains("**")) // Multiple consecutive asterisks
        {
            return false;
        }

        // Prevent patterns that are just wildcards
        if (pattern == "*")
        {
            return false;
        }

        // Check for maximum reasonable length
        if (pattern.Length > 255) // Windows file name limit
        {
            return false;
        }

        return true;
    }
}
