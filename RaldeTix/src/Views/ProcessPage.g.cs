#pragma warning disable 1591

namespace RaldeTix.Views
{
    partial class ProcessPage : 
        global::Microsoft.UI.Xaml.Controls.Page, 
        global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private static class XamlBindingSetters
        {
            public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(global::Microsoft.UI.Xaml.Controls.TextBlock obj, global::System.String value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = targetNullValue;
                }
                obj.Text = value ?? global::System.String.Empty;
            }
            public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(global::Microsoft.UI.Xaml.UIElement obj, global::Microsoft.UI.Xaml.Visibility value)
            {
                obj.Visibility = value;
            }
            public static void Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(global::Microsoft.UI.Xaml.DependencyObject obj, global::System.Object value, string targetNullValue)
            {
                if (value == null && targetNullValue != null)
                {
                    value = global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::System.Object), targetNullValue);
                }
                global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(obj, value);
            }
        };

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 10:
                this.ProcessTabs = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TabView>(target);
                ((global::Microsoft.UI.Xaml.Controls.TabView)this.ProcessTabs).SelectionChanged += this.ProcessTabs_SelectionChanged;
                break;
            case 11:
                this.OperationResultBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 12:
                this.GeneralTab = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TabViewItem>(target);
                break;
            case 13:
                this.RulesTab = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TabViewItem>(target);
                break;
            case 14:
                this.BackgroundTab = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TabViewItem>(target);
                break;
            case 15:
                this.BackgroundSettingsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                break;
            case 16:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenFrameBackground_Click;
                break;
            case 17:
                this.MemoryParametersTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 18:
                this.MemoryPressureBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 19:
                this.MemoryModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.MemoryModeCombo).SelectionChanged += this.MemoryMode_SelectionChanged;
                break;
            case 20:
                this.MemoryBatchLimitBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 21:
                this.MemoryCooldownBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                break;
            case 22:
                this.MemoryCooldownPolicyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 23:
                this.MemoryBatchPolicyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 24:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SaveBackgroundParameters_Click;
                break;
            case 25:
                this.BackgroundExcludePathBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 26:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.AddExclusion_Click;
                break;
            case 27:
                this.BackgroundExclusionsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 28:
                this.BackgroundConfigNoteText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 29:
                this.MemoryPrelaunchPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 30:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RefreshBackground_Click;
                break;
            case 31:
                this.AutomaticMemoryStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 32:
                this.MemoryPreviewButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.MemoryPreviewButton).Click += this.PreviewMemory_Click;
                break;
            case 33:
                this.MemoryTrimStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 34:
                this.MemoryPrelaunchToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)this.MemoryPrelaunchToggle).Toggled += this.MemoryPrelaunchToggle_Toggled;
                break;
            case 35:
                this.MemoryPrelaunchStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 36:
                this.MemoryPrelaunchRefreshButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.MemoryPrelaunchRefreshButton).Click += this.MemoryPrelaunchRefresh_Click;
                break;
            case 37:
                this.MemoryModeHelpTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 38:
                this.GenericRulesWorkspaceHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                break;
            case 39:
                this.RulesWorkspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 40:
                this.RulesWorkspaceTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 41:
                this.GenericRuleTargetPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 42:
                this.SavedRuleEditor = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 43:
                this.RuleCountText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 44:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.LoadRules_Click;
                break;
            case 45:
                this.RuleListPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 46:
                this.RuleNoteText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 47:
                this.RuleEditorHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                break;
            case 48:
                this.SaveRuleButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.SaveRuleButton).Click += this.SaveRule_Click;
                break;
            case 49:
                this.RuleEditorPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 50:
                this.RuleCapabilityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.RuleCapabilityCombo).SelectionChanged += this.RuleCapabilityCombo_SelectionChanged;
                break;
            case 51:
                this.RuleValueCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 52:
                this.RuleMaskPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 53:
                this.RuleEnabledToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                break;
            case 54:
                this.RuleAutoTakeoverCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 55:
                this.RuleCpuGroupPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 56:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.UseRuleCpus_Click;
                break;
            case 57:
                this.RuleValueBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 58:
                this.RuleTargetNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 59:
                this.RuleTargetPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 60:
                this.StandaloneRulePathBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                break;
            case 61:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SetStandaloneRuleTarget_Click;
                break;
            case 62:
                this.GeneralWorkspaceHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                break;
            case 63:
                this.ProcessWorkspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                ((global::Microsoft.UI.Xaml.FrameworkElement)this.ProcessWorkspace).SizeChanged += this.ProcessWorkspace_SizeChanged;
                break;
            case 64:
                this.ListRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 65:
                this.DetailRow = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RowDefinition>(target);
                break;
            case 66:
                this.ListColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 67:
                this.DetailColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
                break;
            case 68:
                this.DetailCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                break;
            case 69:
                this.DetailControlsHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                break;
            case 70:
                this.DetailEmptyPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 71:
                this.DetailPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 72:
                this.DetailIdentityWarning = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
                break;
            case 73:
                this.CapabilityExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 74:
                this.ControlPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 75:
                this.HeldPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 76:
                this.ReconcileText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 77:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.Reconcile_Click;
                break;
            case 78:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RestoreAll_Click;
                break;
            case 79:
                this.HeldList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 82:
                this.AdditionalControlPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 83:
                this.MemoryPriorityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 84:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyMemoryPriority_Click;
                break;
            case 85:
                this.GpuPriorityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 86:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyGpuPriority_Click;
                break;
            case 87:
                this.ApplyScopePicker = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButtons>(target);
                ((global::Microsoft.UI.Xaml.Controls.RadioButtons)this.ApplyScopePicker).SelectionChanged += this.ApplyScopePicker_SelectionChanged;
                break;
            case 88:
                this.ApplyScopeNote = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 89:
                this.AlwaysTakeoverCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                break;
            case 90:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenSelectedRules_Click;
                break;
            case 91:
                this.SelectedAlwaysSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 92:
                this.AffinityExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 93:
                this.ResetSelectedButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ResetSelectedButton).Click += this.ResetAll_Click;
                break;
            case 94:
                this.GpuPreferenceCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 95:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyGpuPreference_Click;
                break;
            case 96:
                this.IoPriorityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 97:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyIoPriority_Click;
                break;
            case 98:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyToggles_Click;
                break;
            case 99:
                this.EcoQosToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                break;
            case 100:
                this.PriorityBoostToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
                break;
            case 101:
                this.AffinityGroupPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                break;
            case 102:
                this.TopologyNoteText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 103:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyAffinity_Click;
                break;
            case 104:
                this.ApplyCpuSetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ApplyCpuSetButton).Click += this.ApplyCpuSet_Click;
                break;
            case 105:
                this.ClearCpuSetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ClearCpuSetButton).Click += this.ClearCpuSet_Click;
                break;
            case 106:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ClearAffinity_Click;
                break;
            case 107:
                this.PriorityCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                break;
            case 108:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ApplyPriority_Click;
                break;
            case 109:
                this.CapabilityList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                break;
            case 117:
                this.TimerIgnoreListStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 118:
                this.TimerIgnoreListButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.TimerIgnoreListButton).Click += this.TimerIgnoreList_Click;
                break;
            case 119:
                this.SelectedExclusionStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 120:
                this.ExcludeSelectedButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.ExcludeSelectedButton).Click += this.ExcludeSelected_Click;
                break;
            case 121:
                this.DetailNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 122:
                this.DetailPathExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
                break;
            case 123:
                this.DetailMetaText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 124:
                this.DetailPathText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 125:
                this.ProcessList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.ProcessList).SelectionChanged += this.ProcessList_SelectionChanged;
                break;
            case 126:
                this.ScopeNoteText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 127:
                this.ListNoteText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 128:
                this.ListSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 129:
                this.PreviousPageButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.PreviousPageButton).Click += this.PreviousPage_Click;
                break;
            case 130:
                this.NextPageButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                ((global::Microsoft.UI.Xaml.Controls.Button)this.NextPageButton).Click += this.NextPage_Click;
                break;
            case 131:
                this.SearchBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                ((global::Microsoft.UI.Xaml.Controls.TextBox)this.SearchBox).TextChanged += this.SearchBox_TextChanged;
                break;
            case 132:
                this.ProcessListTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                break;
            case 133:
                global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RefreshButton_Click;
                break;
            case 134:
                this.AutoRefreshToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }

        private static readonly global::System.TimeSpan PollInterval = global::System.TimeSpan.FromSeconds(1);

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.RaldeTixVtableClasses.RaldeTix_Views_GpuSpoofPage_GpuSpoofPage_obj15_BindingsWinRTTypeDetails))]
        private partial class ProcessPage_obj3_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            IProcessPage_Bindings
        {

        private RaldeTix.ViewModels.ProcessRowVm dataRoot;

        private bool initialized = false;

        private const int NOT_PHASED = (1 << 31);

        private const int DATA_CHANGED = (1 << 30);

        private bool removedDataContextHandler = false;

        private global::System.WeakReference obj3;

        private global::Microsoft.UI.Xaml.Controls.TextBlock obj4;

        private global::Microsoft.UI.Xaml.Controls.TextBlock obj5;

        private global::Microsoft.UI.Xaml.Controls.Border obj6;

        private global::Microsoft.UI.Xaml.Controls.TextBlock obj7;

        private global::Microsoft.UI.Xaml.Controls.TextBlock obj8;

        private global::Microsoft.UI.Xaml.Controls.TextBlock obj9;

        private ProcessPage_obj3_BindingsTracking bindingsTracking;

        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            switch(connectionId)
            {
            case 3:
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element3 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                    ProcessPage_obj3_Bindings bindings = new ProcessPage_obj3_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element3.DataContext);
                    element3.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element3, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element3, bindings);
                }
                break;
            case 81:
                {
                    global::Microsoft.UI.Xaml.Controls.TextBlock element81 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
                    ProcessPage_obj81_Bindings bindings = new ProcessPage_obj81_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element81.DataContext);
                    element81.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element81, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element81, bindings);
                }
                break;
            case 111:
                {
                    global::Microsoft.UI.Xaml.Controls.Border element111 = (global::Microsoft.UI.Xaml.Controls.Border)target;
                    ProcessPage_obj111_Bindings bindings = new ProcessPage_obj111_Bindings();
                    returnValue = bindings;
                    bindings.SetDataRoot(element111.DataContext);
                    element111.DataContextChanged += bindings.DataContextChangedHandler;
                    global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element111, bindings);
                    global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element111, bindings);
                }
                break;
            }
            return returnValue;
        }        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private void DisconnectUnloadedObject(int connectionId)
        {
            switch(connectionId)
            {
            case 109:
                this.CapabilityList = null;
                break;
            case 124:
                this.DetailPathText = null;
                break;
            default:
                throw new global::System.ArgumentException("Invalid connectionId.");
            }
        }
    }
}

#pragma warning restore 1591
