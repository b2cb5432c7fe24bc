namespace Pelravia;

internal sealed partial class MainForm : Form
{
}
