/*
 * Lists the sites that open in the IE engine, each with its subdomains, and adds or removes them
 * through the compatibility rules; every change is saved at once.
 */
using System.Windows;
using System.Windows.Controls;
using JalviNex.Services;
using JalviNex.Windows;

namespace JalviNex.Views;

public partial class CompatibilityView : UserControl
{
    private readonly SettingsService _settingsService;

    public CompatibilityView(BrowserServices services)
    {
        _settingsService = services.SettingsService;
        InitializeComponent();
        // The menu can add the current site while this page is detached, so each Loaded lists
        // the domains again.
        Loaded += (_, _) => LoadDomains();
    }

    private void LoadDomains()
    {
        var domains = _settingsService.Settings.CompatibilityDomains.ToList();
        DomainsList.ItemsSource = domains;
        CountText.Text = $"{domains.Count} 个站点";
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (!CompatibilityRuleService.AddDomain(_settingsService.Settings, DomainInput.Text, out _))
        {
            MessageText.Text = "请输入有效的网站域名。";
            return;
        }

        MessageText.Text = string.Empty;
        DomainInput.Clear();
        Save();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string domain } &&
            CompatibilityRuleService.RemoveDomain(_settingsService.Settings, domain))
        {
            Save();
        }
    }

    private void Save()
    {
        try
        {
            _settingsService.Save(true);
        }
        catch (Exception ex)
        {
            AppDialog.ShowMessage(Window.GetWindow(this), "保存设置失败", $"保存设置失败：{ex.Message}", AppDialogKind.Error, "确定");
        }

        LoadDomains();
    }
}
