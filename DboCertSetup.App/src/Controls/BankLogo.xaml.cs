/*
 * Code-behind for the BankLogo control; construction only runs InitializeComponent.
 */
namespace DboCertSetup.App.Controls;

public partial class BankLogo
{
    public BankLogo() => InitializeComponent();
}
