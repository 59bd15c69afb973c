#nullable enable

namespace RaldeTix.RaldeTix_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal partial class XamlTypeInfoProvider
    {
        private string[] _typeNameTable;
        private global::System.Type[] _typeTable;

        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                var xamlUserType = xamlType as global::Microsoft.UI.Xaml.Markup.XamlUserType;
                if (xamlType == null || (xamlUserType != null && xamlUserType.IsReturnTypeStub && !xamlUserType.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType newXamlType = CheckOtherMetadataProvidersForType(type);
                    if (newXamlType != null) 
                    {
                        if (newXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = newXamlType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }

            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                var xamlUserType = xamlType as global::Microsoft.UI.Xaml.Markup.XamlUserType;
                if (xamlType == null || (xamlUserType != null && xamlUserType.IsReturnTypeStub && !xamlUserType.IsLocalType))
                {
                    global::Microsoft.UI.Xaml.Markup.IXamlType newXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (newXamlType != null) 
                    {
                        if (newXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = newXamlType;
                        }
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName.Add(xamlType.FullName, xamlType);
                    _xamlTypeCacheByType.Add(xamlType.UnderlyingType, xamlType);
                }
            }

            return xamlType;
        }


        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }

        private void InitTypeTables()
        {
            _typeNameTable = new string[126];

            _typeNameTable[0] = "Microsoft.UI.Xaml.Controls.XamlControlsResources";

            _typeNameTable[1] = "Microsoft.UI.Xaml.ResourceDictionary";

            _typeNameTable[2] = "Object";

            _typeNameTable[3] = "Boolean";

            _typeNameTable[4] = "Windows.UI.Color";

            _typeNameTable[5] = "System.ValueType";

            _typeNameTable[6] = "Byte";

            _typeNameTable[7] = "RaldeTix.Controls.HoverLift";

            _typeNameTable[8] = "Microsoft.UI.Xaml.DependencyObject";

            _typeNameTable[9] = "Microsoft.UI.Xaml.Controls.Button";

            _typeNameTable[10] = "Microsoft.UI.Xaml.Controls.InfoBar";

            _typeNameTable[11] = "Microsoft.UI.Xaml.Controls.Control";

            _typeNameTable[12] = "Microsoft.UI.Xaml.Controls.InfoBarSeverity";

            _typeNameTable[13] = "System.Enum";

            _typeNameTable[14] = "String";

            _typeNameTable[15] = "Microsoft.UI.Xaml.Controls.Primitives.ButtonBase";

            _typeNameTable[16] = "System.Windows.Input.ICommand";

            _typeNameTable[17] = "Microsoft.UI.Xaml.Style";

            _typeNameTable[18] = "Microsoft.UI.Xaml.DataTemplate";

            _typeNameTable[19] = "Microsoft.UI.Xaml.Controls.IconSource";

            _typeNameTable[20] = "Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings";

            _typeNameTable[21] = "RaldeTix.Controls.GpuShaderGuidanceBar";

            _typeNameTable[22] = "Microsoft.UI.Xaml.Controls.UserControl";

            _typeNameTable[23] = "RaldeTix.Controls.PageHeader";

            _typeNameTable[24] = "Microsoft.UI.Xaml.Controls.NavigationView";

            _typeNameTable[25] = "Microsoft.UI.Xaml.Controls.ContentControl";

            _typeNameTable[26] = "Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode";

            _typeNameTable[27] = "Double";

            _typeNameTable[28] = "Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible";

            _typeNameTable[29] = "System.Collections.Generic.IList`1<Object>";

            _typeNameTable[30] = "Microsoft.UI.Xaml.Controls.AutoSuggestBox";

            _typeNameTable[31] = "Microsoft.UI.Xaml.UIElement";

            _typeNameTable[32] = "Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode";

            _typeNameTable[33] = "Microsoft.UI.Xaml.Controls.StyleSelector";

            _typeNameTable[34] = "Microsoft.UI.Xaml.Controls.DataTemplateSelector";

            _typeNameTable[35] = "Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode";

            _typeNameTable[36] = "Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus";

            _typeNameTable[37] = "Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled";

            _typeNameTable[38] = "Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings";

            _typeNameTable[39] = "Microsoft.UI.Xaml.Controls.ProgressRing";

            _typeNameTable[40] = "Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings";

            _typeNameTable[41] = "Microsoft.UI.Xaml.Controls.NavigationViewItem";

            _typeNameTable[42] = "Microsoft.UI.Xaml.Controls.NavigationViewItemBase";

            _typeNameTable[43] = "Microsoft.UI.Xaml.Controls.IconElement";

            _typeNameTable[44] = "Microsoft.UI.Xaml.Controls.InfoBadge";

            _typeNameTable[45] = "Microsoft.UI.Xaml.Controls.NavigationViewItemHeader";

            _typeNameTable[46] = "RaldeTix.Controls.PageMotion";

            _typeNameTable[47] = "RaldeTix.MainWindow";

            _typeNameTable[48] = "Microsoft.UI.Xaml.Window";

            _typeNameTable[49] = "Microsoft.UI.Xaml.Controls.ListViewItem";

            _typeNameTable[50] = "RaldeTix.Controls.AdaptiveColumns";

            _typeNameTable[51] = "Int32";

            _typeNameTable[52] = "RaldeTix.Controls.HelpTip";

            _typeNameTable[53] = "RaldeTix.Views.AcePage";

            _typeNameTable[54] = "Microsoft.UI.Xaml.Controls.Page";

            _typeNameTable[55] = "RaldeTix.ViewModels.AceViewModel";

            _typeNameTable[56] = "CommunityToolkit.Mvvm.ComponentModel.ObservableObject";

            _typeNameTable[57] = "RaldeTix.Views.BugFeedbackForm";

            _typeNameTable[58] = "RaldeTix.Views.CrashDiagnosticsPage";

            _typeNameTable[59] = "Microsoft.UI.Xaml.Controls.ProgressBar";

            _typeNameTable[60] = "Microsoft.UI.Xaml.Controls.Primitives.RangeBase";

            _typeNameTable[61] = "Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings";

            _typeNameTable[62] = "RaldeTix.Views.DashboardPage";

            _typeNameTable[63] = "Microsoft.UI.Xaml.Visibility";

            _typeNameTable[64] = "RaldeTix.ViewModels.DashboardViewModel";

            _typeNameTable[65] = "Microsoft.UI.Xaml.Controls.NumberBox";

            _typeNameTable[66] = "Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode";

            _typeNameTable[67] = "Windows.Globalization.NumberFormatting.INumberFormatter2";

            _typeNameTable[68] = "Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase";

            _typeNameTable[69] = "Microsoft.UI.Xaml.Media.SolidColorBrush";

            _typeNameTable[70] = "Microsoft.UI.Xaml.TextReadingOrder";

            _typeNameTable[71] = "Microsoft.UI.Xaml.Controls.NumberBoxValidationMode";

            _typeNameTable[72] = "RaldeTix.Views.FramePage";

            _typeNameTable[73] = "RaldeTix.Services.IFrameService";

            _typeNameTable[74] = "System.Collections.ObjectModel.ObservableCollection`1<RaldeTix.Views.PowerLockTargetItem>";

            _typeNameTable[75] = "System.Collections.ObjectModel.Collection`1<RaldeTix.Views.PowerLockTargetItem>";

            _typeNameTable[76] = "RaldeTix.Views.PowerLockTargetItem";

            _typeNameTable[77] = "Microsoft.UI.Xaml.Media.Brush";

            _typeNameTable[78] = "RaldeTix.Views.GameModificationsPage";

            _typeNameTable[79] = "RaldeTix.Views.GpuOptimizePage";

            _typeNameTable[80] = "RaldeTix.ViewModels.GpuOptimizeViewModel";

            _typeNameTable[81] = "RaldeTix.Views.GpuSpoofPage";

            _typeNameTable[82] = "RaldeTix.ViewModels.GpuSpoofViewModel";

            _typeNameTable[83] = "RaldeTix.Views.LabPage";

            _typeNameTable[84] = "RaldeTix.ViewModels.LabViewModel";

            _typeNameTable[85] = "RaldeTix.Views.LowMemoryRecoveryPage";

            _typeNameTable[86] = "RaldeTix.Controls.PageScrollComboBox";

            _typeNameTable[87] = "Microsoft.UI.Xaml.Controls.ComboBox";

            _typeNameTable[88] = "Microsoft.UI.Xaml.Controls.ItemsControl";

            _typeNameTable[89] = "RaldeTix.Views.NvSettingsPage";

            _typeNameTable[90] = "RaldeTix.ViewModels.NvSettingsViewModel";

            _typeNameTable[91] = "Microsoft.UI.Xaml.Controls.Expander";

            _typeNameTable[92] = "Microsoft.UI.Xaml.Controls.ExpandDirection";

            _typeNameTable[93] = "Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings";

            _typeNameTable[94] = "RaldeTix.Views.OptimalClockPage";

            _typeNameTable[95] = "RaldeTix.Views.PluginDeclarativeView";

            _typeNameTable[96] = "RaldeTix.Views.PluginEntryPage";

            _typeNameTable[97] = "RaldeTix.Views.PluginPage";

            _typeNameTable[98] = "RaldeTix.ViewModels.PluginViewModel";

            _typeNameTable[99] = "Microsoft.UI.Xaml.Controls.TabView";

            _typeNameTable[100] = "Microsoft.UI.Xaml.Controls.TabViewWidthMode";

            _typeNameTable[101] = "Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode";

            _typeNameTable[102] = "Microsoft.UI.Xaml.Controls.TabViewItem";

            _typeNameTable[103] = "Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings";

            _typeNameTable[104] = "Microsoft.UI.Xaml.Controls.RadioButtons";

            _typeNameTable[105] = "RaldeTix.Views.ProcessPage";

            _typeNameTable[106] = "RaldeTix.Views.RuntimePage";

            _typeNameTable[107] = "RaldeTix.ViewModels.RuntimeViewModel";

            _typeNameTable[108] = "RaldeTix.Views.SettingsPage";

            _typeNameTable[109] = "String[]";

            _typeNameTable[110] = "System.Array";

            _typeNameTable[111] = "RaldeTix.ViewModels.SettingsViewModel";

            _typeNameTable[112] = "RaldeTix.ViewModels.UpdateViewModel";

            _typeNameTable[113] = "RaldeTix.Views.ShaderPage";

            _typeNameTable[114] = "RaldeTix.ViewModels.ShaderViewModel";

            _typeNameTable[115] = "RaldeTix.Views.ShaderRecoveryPage";

            _typeNameTable[116] = "RaldeTix.Views.StartupItemsPage";

            _typeNameTable[117] = "System.Collections.ObjectModel.ObservableCollection`1<RaldeTix.Views.StartupItemRow>";

            _typeNameTable[118] = "System.Collections.ObjectModel.Collection`1<RaldeTix.Views.StartupItemRow>";

            _typeNameTable[119] = "RaldeTix.Views.StartupItemRow";

            _typeNameTable[120] = "RaldeTix.Services.StartupItemInfo";

            _typeNameTable[121] = "RaldeTix.Views.SystemOptimizePage";

            _typeNameTable[122] = "RaldeTix.ViewModels.SystemOptimizeViewModel";

            _typeNameTable[123] = "RaldeTix.Views.TimerRecoveryPage";

            _typeNameTable[124] = "Microsoft.UI.Xaml.Controls.TreeViewNode";

            _typeNameTable[125] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";

            _typeTable = new global::System.Type[126];
            _typeTable[0] = typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.ResourceDictionary);
            _typeTable[2] = typeof(object);
            _typeTable[3] = typeof(bool);
            _typeTable[4] = typeof(global::Windows.UI.Color);
            _typeTable[5] = typeof(global::System.ValueType);
            _typeTable[6] = typeof(byte);
            _typeTable[7] = typeof(global::RaldeTix.Controls.HoverLift);
            _typeTable[8] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[9] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[10] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBar);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity);
            _typeTable[13] = typeof(global::System.Enum);
            _typeTable[14] = typeof(string);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase);
            _typeTable[16] = typeof(global::System.Windows.Input.ICommand);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Style);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.DataTemplate);
            _typeTable[19] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[20] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings);
            _typeTable[21] = typeof(global::RaldeTix.Controls.GpuShaderGuidanceBar);
            _typeTable[22] = typeof(global::Microsoft.UI.Xaml.Controls.UserControl);
            _typeTable[23] = typeof(global::RaldeTix.Controls.PageHeader);
            _typeTable[24] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationView);
            _typeTable[25] = typeof(global::Microsoft.UI.Xaml.Controls.ContentControl);
            _typeTable[26] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode);
            _typeTable[27] = typeof(double);
            _typeTable[28] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible);
            _typeTable[29] = typeof(global::System.Collections.Generic.IList<object>);
            _typeTable[30] = typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox);
            _typeTable[31] = typeof(global::Microsoft.UI.Xaml.UIElement);
            _typeTable[32] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode);
            _typeTable[33] = typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector);
            _typeTable[34] = typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector);
            _typeTable[35] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode);
            _typeTable[36] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus);
            _typeTable[37] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled);
            _typeTable[38] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings);
            _typeTable[39] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing);
            _typeTable[40] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings);
            _typeTable[41] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem);
            _typeTable[42] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase);
            _typeTable[43] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[44] = typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge);
            _typeTable[45] = typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemHeader);
            _typeTable[46] = typeof(global::RaldeTix.Controls.PageMotion);
            _typeTable[47] = typeof(global::RaldeTix.MainWindow);
            _typeTable[48] = typeof(global::Microsoft.UI.Xaml.Window);
            _typeTable[49] = typeof(global::Microsoft.UI.Xaml.Controls.ListViewItem);
            _typeTable[50] = typeof(global::RaldeTix.Controls.AdaptiveColumns);
            _typeTable[51] = typeof(int);
            _typeTable[52] = typeof(global::RaldeTix.Controls.HelpTip);
            _typeTable[53] = typeof(global::RaldeTix.Views.AcePage);
            _typeTable[54] = typeof(global::Microsoft.UI.Xaml.Controls.Page);
            _typeTable[55] = typeof(global::RaldeTix.ViewModels.AceViewModel);
            _typeTable[56] = typeof(global::CommunityToolkit.Mvvm.ComponentModel.ObservableObject);
            _typeTable[57] = typeof(global::RaldeTix.Views.BugFeedbackForm);
            _typeTable[58] = typeof(global::RaldeTix.Views.CrashDiagnosticsPage);
            _typeTable[59] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar);
            _typeTable[60] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase);
            _typeTable[61] = typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings);
            _typeTable[62] = typeof(global::RaldeTix.Views.DashboardPage);
            _typeTable[63] = typeof(global::Microsoft.UI.Xaml.Visibility);
            _typeTable[64] = typeof(global::RaldeTix.ViewModels.DashboardViewModel);
            _typeTable[65] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBox);
            _typeTable[66] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode);
            _typeTable[67] = typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2);
            _typeTable[68] = typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase);
            _typeTable[69] = typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush);
            _typeTable[70] = typeof(global::Microsoft.UI.Xaml.TextReadingOrder);
            _typeTable[71] = typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode);
            _typeTable[72] = typeof(global::RaldeTix.Views.FramePage);
            _typeTable[73] = typeof(global::RaldeTix.Services.IFrameService);
            _typeTable[74] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::RaldeTix.Views.PowerLockTargetItem>);
            _typeTable[75] = typeof(global::System.Collections.ObjectModel.Collection<global::RaldeTix.Views.PowerLockTargetItem>);
            _typeTable[76] = typeof(global::RaldeTix.Views.PowerLockTargetItem);
            _typeTable[77] = typeof(global::Microsoft.UI.Xaml.Media.Brush);
            _typeTable[78] = typeof(global::RaldeTix.Views.GameModificationsPage);
            _typeTable[79] = typeof(global::RaldeTix.Views.GpuOptimizePage);
            _typeTable[80] = typeof(global::RaldeTix.ViewModels.GpuOptimizeViewModel);
            _typeTable[81] = typeof(global::RaldeTix.Views.GpuSpoofPage);
            _typeTable[82] = typeof(global::RaldeTix.ViewModels.GpuSpoofViewModel);
            _typeTable[83] = typeof(global::RaldeTix.Views.LabPage);
            _typeTable[84] = typeof(global::RaldeTix.ViewModels.LabViewModel);
            _typeTable[85] = typeof(global::RaldeTix.Views.LowMemoryRecoveryPage);
            _typeTable[86] = typeof(global::RaldeTix.Controls.PageScrollComboBox);
            _typeTable[87] = typeof(global::Microsoft.UI.Xaml.Controls.ComboBox);
            _typeTable[88] = typeof(global::Microsoft.UI.Xaml.Controls.ItemsControl);
            _typeTable[89] = typeof(global::RaldeTix.Views.NvSettingsPage);
            _typeTable[90] = typeof(global::RaldeTix.ViewModels.NvSettingsViewModel);
            _typeTable[91] = typeof(global::Microsoft.UI.Xaml.Controls.Expander);
            _typeTable[92] = typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection);
            _typeTable[93] = typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings);
            _typeTable[94] = typeof(global::RaldeTix.Views.OptimalClockPage);
            _typeTable[95] = typeof(global::RaldeTix.Views.PluginDeclarativeView);
            _typeTable[96] = typeof(global::RaldeTix.Views.PluginEntryPage);
            _typeTable[97] = typeof(global::RaldeTix.Views.PluginPage);
            _typeTable[98] = typeof(global::RaldeTix.ViewModels.PluginViewModel);
            _typeTable[99] = typeof(global::Microsoft.UI.Xaml.Controls.TabView);
            _typeTable[100] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode);
            _typeTable[101] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode);
            _typeTable[102] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem);
            _typeTable[103] = typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings);
            _typeTable[104] = typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons);
            _typeTable[105] = typeof(global::RaldeTix.Views.ProcessPage);
            _typeTable[106] = typeof(global::RaldeTix.Views.RuntimePage);
            _typeTable[107] = typeof(global::RaldeTix.ViewModels.RuntimeViewModel);
            _typeTable[108] = typeof(global::RaldeTix.Views.SettingsPage);
            _typeTable[109] = typeof(string[]);
            _typeTable[110] = typeof(global::System.Array);
            _typeTable[111] = typeof(global::RaldeTix.ViewModels.SettingsViewModel);
            _typeTable[112] = typeof(global::RaldeTix.ViewModels.UpdateViewModel);
            _typeTable[113] = typeof(global::RaldeTix.Views.ShaderPage);
            _typeTable[114] = typeof(global::RaldeTix.ViewModels.ShaderViewModel);
            _typeTable[115] = typeof(global::RaldeTix.Views.ShaderRecoveryPage);
            _typeTable[116] = typeof(global::RaldeTix.Views.StartupItemsPage);
            _typeTable[117] = typeof(global::System.Collections.ObjectModel.ObservableCollection<global::RaldeTix.Views.StartupItemRow>);
            _typeTable[118] = typeof(global::System.Collections.ObjectModel.Collection<global::RaldeTix.Views.StartupItemRow>);
            _typeTable[119] = typeof(global::RaldeTix.Views.StartupItemRow);
            _typeTable[120] = typeof(global::RaldeTix.Services.StartupItemInfo);
            _typeTable[121] = typeof(global::RaldeTix.Views.SystemOptimizePage);
            _typeTable[122] = typeof(global::RaldeTix.ViewModels.SystemOptimizeViewModel);
            _typeTable[123] = typeof(global::RaldeTix.Views.TimerRecoveryPage);
            _typeTable[124] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[125] = typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>);
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }
            for (int i = 0; i < _typeNameTable.Length; i++)
            {
                if (0 == global::System.StringComparer.Ordinal.Compare(_typeNameTable[i], typeName))
                {
                    return i;
                }
            }
            return -1;
        }

        private int LookupTypeIndexByType(global::System.Type type)
        {
            if (_typeTable == null)
            {
                InitTypeTables();
            }
            for (int i = 0; i < _typeTable.Length; i++)
            {
                if (type == _typeTable[i])
                {
                    return i;
                }
            }
            return -1;
        }

        private object Activate_0_XamlControlsResources() { return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources(); }
        private object Activate_10_InfoBar() { return new global::Microsoft.UI.Xaml.Controls.InfoBar(); }
        private object Activate_20_InfoBarTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings(); }
        private object Activate_21_GpuShaderGuidanceBar() { return new global::RaldeTix.Controls.GpuShaderGuidanceBar(); }
        private object Activate_23_PageHeader() { return new global::RaldeTix.Controls.PageHeader(); }
        private object Activate_24_NavigationView() { return new global::Microsoft.UI.Xaml.Controls.NavigationView(); }
        private object Activate_38_NavigationViewTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings(); }
        private object Activate_39_ProgressRing() { return new global::Microsoft.UI.Xaml.Controls.ProgressRing(); }
        private object Activate_41_NavigationViewItem() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem(); }
        private object Activate_44_InfoBadge() { return new global::Microsoft.UI.Xaml.Controls.InfoBadge(); }
        private object Activate_45_NavigationViewItemHeader() { return new global::Microsoft.UI.Xaml.Controls.NavigationViewItemHeader(); }
        private object Activate_47_MainWindow() { return new global::RaldeTix.MainWindow(); }
        private object Activate_53_AcePage() { return new global::RaldeTix.Views.AcePage(); }
        private object Activate_55_AceViewModel() { return new global::RaldeTix.ViewModels.AceViewModel(); }
        private object Activate_57_BugFeedbackForm() { return new global::RaldeTix.Views.BugFeedbackForm(); }
        private object Activate_58_CrashDiagnosticsPage() { return new global::RaldeTix.Views.CrashDiagnosticsPage(); }
        private object Activate_59_ProgressBar() { return new global::Microsoft.UI.Xaml.Controls.ProgressBar(); }
        private object Activate_62_DashboardPage() { return new global::RaldeTix.Views.DashboardPage(); }
        private object Activate_64_DashboardViewModel() { return new global::RaldeTix.ViewModels.DashboardViewModel(); }
        private object Activate_65_NumberBox() { return new global::Microsoft.UI.Xaml.Controls.NumberBox(); }
        private object Activate_72_FramePage() { return new global::RaldeTix.Views.FramePage(); }
        private object Activate_74_ObservableCollection() { return new global::System.Collections.ObjectModel.ObservableCollection<global::RaldeTix.Views.PowerLockTargetItem>(); }
        private object Activate_75_Collection() { return new global::System.Collections.ObjectModel.Collection<global::RaldeTix.Views.PowerLockTargetItem>(); }
        private object Activate_76_PowerLockTargetItem() { return new global::RaldeTix.Views.PowerLockTargetItem(); }
        private object Activate_78_GameModificationsPage() { return new global::RaldeTix.Views.GameModificationsPage(); }
        private object Activate_79_GpuOptimizePage() { return new global::RaldeTix.Views.GpuOptimizePage(); }
        private object Activate_80_GpuOptimizeViewModel() { return new global::RaldeTix.ViewModels.GpuOptimizeViewModel(); }
        private object Activate_81_GpuSpoofPage() { return new global::RaldeTix.Views.GpuSpoofPage(); }
        private object Activate_82_GpuSpoofViewModel() { return new global::RaldeTix.ViewModels.GpuSpoofViewModel(); }
        private object Activate_83_LabPage() { return new global::RaldeTix.Views.LabPage(); }
        private object Activate_84_LabViewModel() { return new global::RaldeTix.ViewModels.LabViewModel(); }
        private object Activate_85_LowMemoryRecoveryPage() { return new global::RaldeTix.Views.LowMemoryRecoveryPage(); }
        private object Activate_86_PageScrollComboBox() { return new global::RaldeTix.Controls.PageScrollComboBox(); }
        private object Activate_89_NvSettingsPage() { return new global::RaldeTix.Views.NvSettingsPage(); }
        private object Activate_90_NvSettingsViewModel() { return new global::RaldeTix.ViewModels.NvSettingsViewModel(); }
        private object Activate_91_Expander() { return new global::Microsoft.UI.Xaml.Controls.Expander(); }
        private object Activate_94_OptimalClockPage() { return new global::RaldeTix.Views.OptimalClockPage(); }
        private object Activate_95_PluginDeclarativeView() { return new global::RaldeTix.Views.PluginDeclarativeView(); }
        private object Activate_96_PluginEntryPage() { return new global::RaldeTix.Views.PluginEntryPage(); }
        private object Activate_97_PluginPage() { return new global::RaldeTix.Views.PluginPage(); }
        private object Activate_99_TabView() { return new global::Microsoft.UI.Xaml.Controls.TabView(); }
        private object Activate_102_TabViewItem() { return new global::Microsoft.UI.Xaml.Controls.TabViewItem(); }
        private object Activate_103_TabViewItemTemplateSettings() { return new global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings(); }
        private object Activate_104_RadioButtons() { return new global::Microsoft.UI.Xaml.Controls.RadioButtons(); }
        private object Activate_105_ProcessPage() { return new global::RaldeTix.Views.ProcessPage(); }
    }
}
