/*
 * Mirrors the WPF message-box Yes, No and Cancel values, so casting between them preserves their
 * meaning.
 */
using System.Windows;

namespace XZip.Shell;

enum DialogChoice { Yes = MessageBoxResult.Yes, No = MessageBoxResult.No, Cancel = MessageBoxResult.Cancel }
