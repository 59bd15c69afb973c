#pragma warning disable 1591
namespace RaldeTix.RaldeTix_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        /// <summary>
        /// Returns a newly built descriptor on every call, because nothing in this method reads or
        /// stores a previously built one. Any reuse of descriptors therefore has to be handled by
        /// whoever calls it. The same index always produces the same configuration, since every
        /// case is fixed code with no branching on outside state.
        /// </summary>
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            // Starts as null and is only replaced inside a matching case. An index that both
            // tables accept but no case handles comes back as null, which is the method's only
            // not-found result.
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            // Both table reads run before the switch. An index that is outside either table
            // therefore fails at these lookups rather than reaching the switch and returning null.
            global::System.String typeName = _typeNameTable[typeIndex];
            // Read with the same index as the name, so the name and the Type handed to each
            // constructor below always come from the same row. If one table is reordered without
            // the other, descriptors pair a name with the wrong Type.
            global::System.Type userType = _typeTable[typeIndex];

            // The case numbers run without gaps from 0 to 125. Each number also appears in the
            // Activate_N_, StaticInitializer_N_, VectorAdd_N_ and MapAdd_N_ method names used in
            // that case. Moving a type to another index means renaming those hooks in step with
            // the tables.
            switch (typeIndex)
            {
                // The only case that sets DictionaryAdd, wired to MapAdd_0_XamlControlsResources
                // to match its ResourceDictionary base. It also gets an Activator, a
                // StaticInitializer and one member name, UseCompactResources.
                case 0:
                    {
                        // GetXamlTypeByName runs as an argument, so the ResourceDictionary base
                        // descriptor is resolved before this object exists. Every following call
                        // casts xamlType back to XamlUserType because the variable is declared as
                        // IXamlType. The cast cannot fail, since the object was created on this
                        // line.
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_0_XamlControlsResources;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_0_XamlControlsResources;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).DictionaryAdd = MapAdd_0_XamlControlsResources;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UseCompactResources");
                    }
                    break;
                // Indices 1, 2 and 3 each wrap their table row in XamlSystemBaseType with only the
                // name and Type. No provider reference, base descriptor, hooks, members or flags
                // are attached to them.
                case 1:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // The body is identical to case 1. These entries differ only in the name and Type
                // read from the tables at this index, so changing which type sits here is a table
                // edit, not a change to this case.
                case 2:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // As with the other XamlSystemBaseType cases, no GetXamlTypeByName call is made.
                // Building a system base entry therefore never triggers a lookup of a further
                // descriptor.
                case 3:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // The base is resolved from the literal "System.ValueType". Four member names are
                // registered and no Activator is attached, so the four names are this entry's only
                // configuration beyond its StaticInitializer.
                case 4:
                    {
                        // Shares its base name with index 6, but index 6 gets the return-type-stub
                        // flag and no members, while this one gets member names and no flag. The
                        // member strings are passed verbatim to AddMemberName.
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_4_Color;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("A");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("R");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("G");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("B");
                    }
                    break;
                // The base name is the bare literal "Object", not a namespaced name. Only a
                // StaticInitializer is attached, with no Activator, members or flags. Indices 13,
                // 56 and 110 share this minimal shape.
                case 5:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_5_ValueType;
                    }
                    break;
                // Another System.ValueType-based entry. It carries only the static initializer and
                // the return-type-stub flag, and it registers no member names.
                case 6:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_6_Byte;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Has no Activator, uses base "Object" and registers the single member name
                // "Enabled". It is the first entry in the switch to call SetIsLocalType. Indices
                // 46, 50 and 52 follow the same shape of local type with members and no Activator.
                case 7:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_7_HoverLift;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Enabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper. Its name and Type come entirely from row 8 of the two
                // tables.
                case 8:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 9. Like index 8, it sits between two richer
                // user-type cases but needs no configuration here.
                case 9:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A Control-based entry with an Activator, a StaticInitializer, a content property
                // and fourteen member names, from Content through TemplateSettings.
                case 10:
                    {
                        // SetContentPropertyName receives the dotted string
                        // "Microsoft.UI.Xaml.Controls.InfoBar.Content", a type name followed by a
                        // member name. The same member is registered just below under the bare
                        // name "Content". Both strings refer to one member, so renaming it touches
                        // both.
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_10_InfoBar;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_10_InfoBar;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Content");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsOpen");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsClosable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Severity");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Title");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ActionButton");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonCommand");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonCommandParameter");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonStyle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ContentTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IconSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIconVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Message");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    }
                    break;
                // Plain system base wrapper for row 11.
                case 11:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // An enum entry with base "System.Enum", no Activator and four name/value pairs.
                // For example, the string "Warning" is paired with the InfoBarSeverity.Warning
                // constant, so each registered string maps to exactly one enum value.
                case 12:
                    {
                        // The values are added as the enum constants themselves rather than as
                        // numeric literals. A change to the underlying numbers of InfoBarSeverity
                        // therefore needs no edit here, only a change of member names does.
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_12_InfoBarSeverity;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Informational", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Success", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Warning", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Error", global::Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    }
                    break;
                // The base is "System.ValueType" and only a StaticInitializer is attached. Beyond
                // the tables, it carries no members, values or flags.
                case 13:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_13_Enum;
                    }
                    break;
                // Plain system base wrapper for row 14.
                case 14:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 15.
                case 15:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // The base argument is a literal null, so no GetXamlTypeByName call happens for
                // this entry. Indices 29, 67, 73 and 125 are built the same way, and this one is
                // also flagged as a return-type stub.
                case 16:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_16_ICommand;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Plain system base wrapper for row 17.
                case 17:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 18.
                case 18:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 19.
                case 19:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A DependencyObject-based stub with a StaticInitializer, no Activator and no
                // members. Indices 38, 40, 61, 93 and 103 repeat this exact pattern with their own
                // initializers.
                case 20:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_20_InfoBarTemplateSettings;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // A local UserControl-based entry with an Activator and one member name,
                // "MaintenanceMode". It is the first local type in the switch that also has an
                // Activator assigned.
                case 21:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_21_GpuShaderGuidanceBar;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_21_GpuShaderGuidanceBar;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MaintenanceMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 22.
                case 22:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A local UserControl-based entry with an Activator and the member name "Title".
                // Index 10 also registers "Title", but each call targets its own descriptor
                // instance, so the lists stay separate.
                case 23:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_23_PageHeader;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_23_PageHeader;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Title");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Based on "Microsoft.UI.Xaml.Controls.ContentControl", with an Activator and
                // thirty-seven member names. Unlike indices 10, 99 and 104, it sets no content
                // property name.
                case 24:
                    {
                        // The enum entries at 26, 28, 32, 35, 36 and 37 register values of
                        // NavigationView-prefixed enum types from Microsoft.UI.Xaml.Controls. Each
                        // enum is built at its own index; none of them are built inside this case.
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_24_NavigationView;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_24_NavigationView;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneDisplayMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OpenPaneLength");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsBackButtonVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsSettingsVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsPaneOpen");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItems");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FooterMenuItems");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AlwaysShowHeader");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AutoSuggestBox");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompactModeThresholdWidth");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ContentOverlay");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DisplayMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpandedModeThresholdWidth");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FooterMenuItemsSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsBackEnabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsPaneToggleButtonVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsPaneVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsTitleBarAutoPaddingEnabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemContainerStyle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemContainerStyleSelector");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemTemplateSelector");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OverflowLabelMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneCustomContent");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneFooter");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneHeader");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneTitle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PaneToggleButtonStyle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedItem");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionFollowsFocus");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SettingsItem");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShoulderNavigationEnabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    }
                    break;
                // Plain system base wrapper for row 25.
                case 25:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Registers five name/value pairs. For example, "LeftCompact" pairs with
                // NavigationViewPaneDisplayMode.LeftCompact, and each string is spelled exactly
                // like the enum member it is paired with.
                case 26:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_26_NavigationViewPaneDisplayMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Left", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Top", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("LeftCompact", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("LeftMinimal", global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    }
                    break;
                // Plain system base wrapper for row 27.
                case 27:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Three pairs are registered. The string "Auto" also appears at indices 26 and
                // 101, but each pair list belongs to a different descriptor, so the repeated name
                // does not collide.
                case 28:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_28_NavigationViewBackButtonVisible;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Collapsed", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Visible", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    }
                    break;
                // Has a null base and is the first entry to set CollectionAdd, here
                // VectorAdd_29_IList, together with the stub flag. Index 125 has the same shape
                // with its own initializer and add hook.
                case 29:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_29_IList;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_29_IList;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Plain system base wrapper for row 30.
                case 30:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 31.
                case 31:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Registers Minimal, Compact and Expanded. "Compact" is also registered at indices
                // 66 and 100, each time bound to a different enum type's constant.
                case 32:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_32_NavigationViewDisplayMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Minimal", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Expanded", global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    }
                    break;
                // Plain system base wrapper for row 33.
                case 33:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 34.
                case 34:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // An enum entry with just two pairs, MoreLabel and NoLabel, and no Activator,
                // members or flags.
                case 35:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_35_NavigationViewOverflowLabelMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("MoreLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("NoLabel", global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    }
                    break;
                // Pairs "Disabled" and "Enabled" with their constants. The string "Enabled" also
                // appears as a member name at indices 7, 46 and 50, but there it goes through
                // AddMemberName, not AddEnumValue.
                case 36:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_36_NavigationViewSelectionFollowsFocus;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Enabled", global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    }
                    break;
                // Three pairs are registered, with WhenSelectionFollowsFocus listed first, then
                // Always and Never.
                case 37:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_37_NavigationViewShoulderNavigationEnabled;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("WhenSelectionFollowsFocus", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Never", global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    }
                    break;
                // Another DependencyObject-based stub with only a StaticInitializer and the stub
                // flag.
                case 38:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_38_NavigationViewTemplateSettings;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // A Control-based entry with an Activator and six member names, including Minimum,
                // Maximum and Value. Compare index 59, whose RangeBase-based entry does not
                // register those three itself.
                case 39:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_39_ProgressRing;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_39_ProgressRing;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsActive");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Maximum");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Minimum");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                    }
                    break;
                // A DependencyObject-based stub, built the same way as index 38.
                case 40:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_40_ProgressRingTemplateSettings;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // The base is named "Microsoft.UI.Xaml.Controls.NavigationViewItemBase", so
                // building this entry first resolves that descriptor. Nine member names are
                // registered here. "IsSelected" is not among them, because it is registered on the
                // entry at index 42.
                case 41:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_41_NavigationViewItem;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_41_NavigationViewItem;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Icon");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItems");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CompactPaneLength");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("InfoBadge");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsChildSelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MenuItemsSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectsOnInvoked");
                    }
                    break;
                // Based on ContentControl, with a StaticInitializer but no Activator. Its only
                // member name is "IsSelected", which entries using it as a base do not repeat.
                case 42:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_42_NavigationViewItemBase;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsSelected");
                    }
                    break;
                // Plain system base wrapper for row 43.
                case 43:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A Control-based stub with no Activator or members. "InfoBadge" also appears
                // among the member names of index 41.
                case 44:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_44_InfoBadge;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Shares the NavigationViewItemBase base with index 41. It gets an Activator and a
                // StaticInitializer but no member names.
                case 45:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_45_NavigationViewItemHeader;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_45_NavigationViewItemHeader;
                    }
                    break;
                // Has no Activator, uses base "Object" and is local. It registers two member
                // names, "Stagger" then "Enabled".
                case 46:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_46_PageMotion;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Stagger");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Enabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Based on "Microsoft.UI.Xaml.Window" and the only entry here with that base. It
                // has an Activator and the local flag but registers no member names.
                case 47:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_47_MainWindow;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_47_MainWindow;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 48.
                case 48:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 49.
                case 49:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A local entry with base "Object" and no Activator. It registers seven member
                // names, from "Enabled" to "WideSpan", the longest member list among the
                // Object-based local entries.
                case 50:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_50_AdaptiveColumns;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Enabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Threshold");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LeftWeight");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RightWeight");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("WideRow");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("WideColumn");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("WideSpan");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 51.
                case 51:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A local entry with base "Object" and no Activator. Its one member name is
                // "Text", which index 65 also registers on its own list.
                case 52:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_52_HelpTip;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Text");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and the member name "ViewModel".
                // Indices 62, 79, 81, 83, 89, 97, 106, 108, 113 and 121 also register "ViewModel".
                case 53:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_53_AcePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_53_AcePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 54.
                case 54:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // The base is the CommunityToolkit.Mvvm ObservableObject, looked up by its full
                // name. The entry is both a stub and local, with no Activator. Indices 64, 80, 82,
                // 84, 90, 107, 111, 112, 114 and 122 repeat this shape.
                case 55:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_55_AceViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Uses base "Object" and a StaticInitializer only. It sets neither the stub nor
                // the local flag, unlike the entries that name ObservableObject as their base.
                case 56:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_56_ObservableObject;
                    }
                    break;
                // A UserControl-based local entry with an Activator but no member names.
                case 57:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_57_BugFeedbackForm;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_57_BugFeedbackForm;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and no member names. Indices 78, 85,
                // 105, 115 and 123 share this shape.
                case 58:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_58_CrashDiagnosticsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_58_CrashDiagnosticsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // The base is "Microsoft.UI.Xaml.Controls.Primitives.RangeBase". Four member names
                // are registered: IsIndeterminate, ShowError, ShowPaused and TemplateSettings.
                case 59:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_59_ProgressBar;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_59_ProgressBar;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsIndeterminate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowError");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowPaused");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    }
                    break;
                // Plain system base wrapper for row 60.
                case 60:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A DependencyObject-based stub, like index 20.
                case 61:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_61_ProgressBarTemplateSettings;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // A Page-based local entry with two member names, "RuntimeFeatureVisibility" first
                // and then "ViewModel".
                case 62:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_62_DashboardPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_62_DashboardPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RuntimeFeatureVisibility");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 63.
                case 63:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // An ObservableObject-based view-model entry. It is flagged both as a stub and as
                // local, and it has no Activator.
                case 64:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_64_DashboardViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Control-based entry with an Activator and nineteen member names. Among them is
                // "Text", which index 52 also registers.
                case 65:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_65_NumberBox;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_65_NumberBox;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Minimum");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Maximum");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SmallChange");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SpinButtonPlacementMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Value");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AcceptsExpression");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Description");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsWrapEnabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LargeChange");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NumberFormatter");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PlaceholderText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionFlyout");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionHighlightColor");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Text");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TextReadingOrder");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ValidationMode");
                    }
                    break;
                // Pairs Hidden, Compact and Inline with the NumberBoxSpinButtonPlacementMode
                // constants of the same names.
                case 66:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_66_NumberBoxSpinButtonPlacementMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Hidden", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Inline", global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                    }
                    break;
                // A null-base stub with a StaticInitializer, no members and no local flag.
                case 67:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_67_INumberFormatter2;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Plain system base wrapper for row 68.
                case 68:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 69.
                case 69:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 70.
                case 70:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Two pairs, "InvalidInputOverwritten" and "Disabled". The string "Disabled" is
                // also registered at index 36 for a different enum type.
                case 71:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_71_NumberBoxValidationMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("InvalidInputOverwritten", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Disabled", global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                    }
                    break;
                // A Page-based local entry with an Activator and thirty-eight member names,
                // registered one call each with no name repeated within this list.
                case 72:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_72_FramePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_72_FramePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameGpuPriorityTitle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameGpuPriorityOptionsEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameGpuPriorityIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameGpuPriorityStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NvidiaGpuOptionsEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NvidiaGpuPresetIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NvidiaGpuPercent");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NvidiaGpuRatioText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NvidiaGpuShareStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NvidiaGpuRangeText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TargetLabel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NormalModeControlsEnabled");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FrameSrv");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PowerLockTargets");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameDotBrush");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ForegroundSubTogglesEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PowerSaveSubTogglesEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LaptopExcludedSubTogglesEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LaptopExcludedBadgeVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DwmStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PowerLockHelpText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GamePriorityStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GamePriorityTitle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GamePriorityOptionsEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameCpuPriorityIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameIoPriorityIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameMemoryPriorityIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GamePowerStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GamePowerSelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameTimerIgnoreStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GameTimerIgnorePlatformText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ForegroundStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PowerSaveStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ResponsivenessSelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PrioritySelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("NicSelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("UsbSelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PcieSelected");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // The only entry with a null base that is also marked local. It is a stub with a
                // StaticInitializer and no Activator.
                case 73:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_73_IFrameService;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // The base name uses .NET generic notation.
                // "System.Collections.ObjectModel.Collection`1<RaldeTix.Views.PowerLockTargetItem>"
                // means Collection with one type argument, here PowerLockTargetItem. The entry has
                // CollectionAdd and the stub flag but no Activator, the reverse of index 75 on the
                // activation side.
                case 74:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<RaldeTix.Views.PowerLockTargetItem>"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_74_ObservableCollection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_74_ObservableCollection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Based on "Object", with an Activator, a StaticInitializer and CollectionAdd set
                // to VectorAdd_75_Collection. It sets no stub flag and no local flag.
                case 75:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_75_Collection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_75_Collection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_75_Collection;
                    }
                    break;
                // A local entry with an Activator and two member names, "Label" and "Guid".
                // Compare index 119, a local Object-based entry that has members but no Activator.
                case 76:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_76_PowerLockTargetItem;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_76_PowerLockTargetItem;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Label");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Guid");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 77.
                case 77:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A Page-based local entry with an Activator and no member names.
                case 78:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_78_GameModificationsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_78_GameModificationsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and the single member name
                // "ViewModel".
                case 79:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_79_GpuOptimizePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_79_GpuOptimizePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 80:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_80_GpuOptimizeViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with the single member name "ViewModel", built the same
                // way as index 79.
                case 81:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_81_GpuSpoofPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_81_GpuSpoofPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 82:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_82_GpuSpoofViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Registers "TargetLabel" and "ViewModel". "TargetLabel" is also registered at
                // indices 72 and 89.
                case 83:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_83_LabPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_83_LabPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TargetLabel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 84:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_84_LabViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and no member names.
                case 85:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_85_LowMemoryRecoveryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_85_LowMemoryRecoveryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // The only entry based on "Microsoft.UI.Xaml.Controls.ComboBox". It is local, with
                // an Activator and no member names of its own.
                case 86:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ComboBox"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_86_PageScrollComboBox;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_86_PageScrollComboBox;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Plain system base wrapper for row 87.
                case 87:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // Plain system base wrapper for row 88.
                case 88:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlSystemBaseType(typeName, userType);
                    }
                    break;
                // A Page-based local entry with six member names. It starts with "TargetLabel" and
                // "ViewModel" and ends with three Can-prefixed names.
                case 89:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_89_NvSettingsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_89_NvSettingsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TargetLabel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ShowNoNvidia");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanLock");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanUnlock");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanReset");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 90:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_90_NvSettingsViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Based on ContentControl, with an Activator and six member names including
                // "ExpandDirection". It sets no content property name.
                case 91:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_91_Expander;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_91_Expander;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExpandDirection");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplateSelector");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TemplateSettings");
                    }
                    break;
                // Two pairs are registered, "Down" first and then "Up".
                case 92:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_92_ExpandDirection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Down", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Up", global::Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    }
                    break;
                // A DependencyObject-based stub with only a StaticInitializer and the stub flag.
                case 93:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_93_ExpanderTemplateSettings;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // A Page-based local entry with forty-six member names, the longest member list in
                // this method.
                case 94:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_94_OptimalClockPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_94_OptimalClockPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ClockValueOperationText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanCancelClockValue");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CustomResolutionText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ClockValuesEditable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanCustomValue");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanUseAutomaticValue");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanTestAutomaticValue");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CustomValueRangeText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CustomValueError");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ClockValueGateText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedClockValueText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SleepTestResultText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanReadClockEnvironment");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanDefaultClockSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanDisableHpetDevice");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanRestoreClockSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanRestoreHpetDevice");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ClockEnvironmentMessage");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ClockEnvironmentResult");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ClockEnvironmentDetail");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Editable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GlobalSettingsVisibility");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ExperimentalVisibility");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PageDescription");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionTitle");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectionHelp");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ProbeLabel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectLabel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ScanPrerequisiteText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanScan");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanCancelScan");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanRefresh");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DpcWindowHidden");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanPrepareDriver");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Busy");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GlobalIsOn");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanRegister");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("GlobalStatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("OperationText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DpcPathText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("FrameLinkText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("StatusText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DetailText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ScanText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("DiagnosticText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HistoryText");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A UserControl-based local entry with an Activator and two member names,
                // "PluginId" and "Status".
                case 95:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_95_PluginDeclarativeView;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_95_PluginDeclarativeView;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PluginId");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Status");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with three member names. "PluginId" is also on index
                // 95's list.
                case 96:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_96_PluginEntryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_96_PluginEntryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("PluginId");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LoadedPackageSha256");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LoadedVersion");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and the single member name
                // "ViewModel".
                case 97:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_97_PluginPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_97_PluginPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Stub and local like the view-model entries, but its base is "Object" rather than
                // ObservableObject.
                case 98:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_98_PluginViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Control-based entry with a content property and nineteen member names. The
                // content property string "Microsoft.UI.Xaml.Controls.TabView.TabItems" ends in
                // "TabItems", which is the first member name registered.
                case 99:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_99_TabView;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_99_TabView;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.TabView.TabItems");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabItems");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsAddTabButtonVisible");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanDragTabs");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanReorderTabs");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabWidthMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AddTabButtonCommand");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AddTabButtonCommandParameter");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("AllowDropTabs");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanTearOutTabs");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CloseButtonOverlayMode");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedItem");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabItemTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabItemTemplateSelector");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabItemsSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabStripFooter");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabStripFooterTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabStripHeader");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabStripHeaderTemplate");
                    }
                    break;
                // Pairs "Equal", "SizeToContent" and "Compact" with the TabViewWidthMode
                // constants.
                case 100:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_100_TabViewWidthMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Equal", global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.Equal);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("SizeToContent", global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.SizeToContent);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Compact", global::Microsoft.UI.Xaml.Controls.TabViewWidthMode.Compact);
                    }
                    break;
                // Pairs "Auto", "OnPointerOver" and "Always" with the
                // TabViewCloseButtonOverlayMode constants.
                case 101:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_101_TabViewCloseButtonOverlayMode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Auto", global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Auto);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("OnPointerOver", global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.OnPointerOver);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddEnumValue("Always", global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Always);
                    }
                    break;
                // The only entry based on "Microsoft.UI.Xaml.Controls.ListViewItem". It has an
                // Activator and five member names, ending with "TabViewTemplateSettings".
                case 102:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListViewItem"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_102_TabViewItem;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_102_TabViewItem;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsClosable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IconSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("TabViewTemplateSettings");
                    }
                    break;
                // A DependencyObject-based stub with only a StaticInitializer and the stub flag.
                case 103:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_103_TabViewItemTemplateSettings;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // A Control-based entry whose content property string ends in "Items", which is
                // also the first of its eight member names.
                case 104:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_104_RadioButtons;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_104_RadioButtons;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetContentPropertyName("Microsoft.UI.Xaml.Controls.RadioButtons.Items");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Items");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Header");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedIndex");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("MaxColumns");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HeaderTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemTemplate");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ItemsSource");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("SelectedItem");
                    }
                    break;
                // A Page-based local entry with an Activator and no member names.
                case 105:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_105_ProcessPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_105_ProcessPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with the single member name "ViewModel".
                case 106:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_106_RuntimePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_106_RuntimePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 107:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_107_RuntimeViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with four member names, including both "ViewModel" and
                // "Update".
                case 108:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_108_SettingsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_108_SettingsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("LimitedUpdateTestVisibility");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ThemeOptions");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Update");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // The only user-type entry with no StaticInitializer. Its one extra call is the
                // stub flag, on top of the "System.Array" base.
                case 109:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Array"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Uses base "Object" and a StaticInitializer only, the same minimal shape as index
                // 5.
                case 110:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_110_Array;
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 111:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_111_SettingsViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 112:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_112_UpdateViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with two member names, "ViewModel" and
                // "WarmupLaunchArgument".
                case 113:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_113_ShaderPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_113_ShaderPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("WarmupLaunchArgument");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 114:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_114_ShaderViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and no member names.
                case 115:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_115_ShaderRecoveryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_115_ShaderRecoveryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with the single member name "Rows".
                case 116:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_116_StartupItemsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_116_StartupItemsPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Rows");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Mirrors index 74 for Collection`1 with the type argument
                // RaldeTix.Views.StartupItemRow. It has CollectionAdd and the stub flag but no
                // Activator.
                case 117:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<RaldeTix.Views.StartupItemRow>"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_117_ObservableCollection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_117_ObservableCollection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // Mirrors index 75: base "Object", with an Activator, a StaticInitializer and
                // CollectionAdd, and no flags.
                case 118:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_118_Collection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_118_Collection;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_118_Collection;
                    }
                    break;
                // A local Object-based entry with six member names and no Activator, unlike index
                // 76, which has an Activator.
                case 119:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_119_StartupItemRow;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Info");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanDisable");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanRestore");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("CanKeepCurrent");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("RestoreVisibility");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("KeepCurrentVisibility");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // Uses base "Object" and is flagged as a stub but not as local.
                case 120:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_120_StartupItemInfo;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
                // A Page-based local entry with the single member name "ViewModel".
                case 121:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_121_SystemOptimizePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_121_SystemOptimizePage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("ViewModel");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // An ObservableObject-based view-model entry with both the stub and local flags.
                case 122:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("CommunityToolkit.Mvvm.ComponentModel.ObservableObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_122_SystemOptimizeViewModel;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // A Page-based local entry with an Activator and no member names.
                case 123:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_123_TimerRecoveryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_123_TimerRecoveryPage;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsLocalType();
                    }
                    break;
                // The only entry that calls SetIsBindable. It is based on DependencyObject with an
                // Activator and seven member names, and it is neither local nor a stub.
                case 124:
                    {
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).Activator = Activate_124_TreeViewNode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_124_TreeViewNode;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Children");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Content");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Depth");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasChildren");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("HasUnrealizedChildren");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("IsExpanded");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).AddMemberName("Parent");
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsBindable();
                    }
                    break;
                case 125:
                    {
                        // The last null-base entry. Like index 29, it is a stub with
                        // CollectionAdd, wired here to VectorAdd_125_IList.
                        xamlType = new global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType(this, typeName, userType, null);
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).StaticInitializer = StaticInitializer_125_IList;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).CollectionAdd = VectorAdd_125_IList;
                        ((global::RaldeTix.RaldeTix_XamlTypeInfo.XamlUserType)xamlType).SetIsReturnTypeStub();
                    }
                    break;
            }
            // Reached after every case and also when no case matched. In that no-match case the
            // null set at the start is returned unchanged.
            return xamlType;
        }
    }
}

#pragma warning restore 1591
