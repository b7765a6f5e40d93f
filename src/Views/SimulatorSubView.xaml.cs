/*
 * XAML code-behind whose constructor only builds the markup-defined content through
 * InitializeComponent.
 */
namespace ElviLor.Enc.Net;

public partial class SimulatorSubView
{
    public SimulatorSubView() => InitializeComponent();
}
