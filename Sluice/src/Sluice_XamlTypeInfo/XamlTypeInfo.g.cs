#pragma warning disable 1591

namespace Sluice.Sluice_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders==null)
                {
                    global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> otherProviders = new global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xamlControlsXamlMetaDataProvider_47344B6C2C569E728789420767CD7CB86F1ABA395692E2612CAFE7B226A5C34721 = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(xamlControlsXamlMetaDataProvider_47344B6C2C569E728789420767CD7CB86F1ABA395692E2612CAFE7B226A5C34721);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType returnValue = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType potentialReturnValue = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                 returnValue = provider.GetXamlType(typeName);
                 if(returnValue != null)
                 {
                    if(returnValue.IsConstructible)
                    {
                        return returnValue;
                    }
                    potentialReturnValue = returnValue;
                }
            }

            return potentialReturnValue;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType returnValue = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType potentialReturnValue = null;
            foreach(global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                 returnValue = provider.GetXamlType(type);
                 if(returnValue != null)
                 {
                    if(returnValue.IsConstructible)
                    {
                        return returnValue;
                    }
                    potentialReturnValue = returnValue;
                }
            }

            return potentialReturnValue;
        }

        private object get_0_XamlControlsResources_UseCompactResources (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }
        private void set_0_XamlControlsResources_UseCompactResources (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (global::System.Boolean) Value;
        }

        private object get_1_Color_A (object instance)
        {
            return ((global::Windows.UI.Color)instance).A;
        }
        private void set_1_Color_A (object instance, object Value)
        {
            global::Windows.UI.Color instanceAsColor = (global::Windows.UI.Color)instance;
            instanceAsColor.A = (global::System.Byte) Value;
        }

        private object get_2_Color_R (object instance)
        {
            return ((global::Windows.UI.Color)instance).R;
        }
        private void set_2_Color_R (object instance, object Value)
        {
            global::Windows.UI.Color instanceAsColor = (global::Windows.UI.Color)instance;
            instanceAsColor.R = (global::System.Byte) Value;
        }

        private object get_3_Color_G (object instance)
        {
            return ((global::Windows.UI.Color)instance).G;
        }
        private void set_3_Color_G (object instance, object Value)
        {
            global::Windows.UI.Color instanceAsColor = (global::Windows.UI.Color)instance;
            instanceAsColor.G = (global::System.Byte) Value;
        }

        private object get_4_Color_B (object instance)
        {
            return ((global::Windows.UI.Color)instance).B;
        }
        private void set_4_Color_B (object instance, object Value)
        {
            global::Windows.UI.Color instanceAsColor = (global::Windows.UI.Color)instance;
            instanceAsColor.B = (global::System.Byte) Value;
        }

        private object get_5_NavigationView_PaneDisplayMode (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneDisplayMode;
        }
        private void set_5_NavigationView_PaneDisplayMode (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneDisplayMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode) Value;
        }

        private object get_6_NavigationView_IsBackButtonVisible (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackButtonVisible;
        }
        private void set_6_NavigationView_IsBackButtonVisible (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackButtonVisible = (global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible) Value;
        }

        private object get_7_NavigationView_IsSettingsVisible (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsSettingsVisible;
        }
        private void set_7_NavigationView_IsSettingsVisible (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsSettingsVisible = (global::System.Boolean) Value;
        }

        private object get_8_NavigationView_IsPaneToggleButtonVisible (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneToggleButtonVisible;
        }
        private void set_8_NavigationView_IsPaneToggleButtonVisible (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneToggleButtonVisible = (global::System.Boolean) Value;
        }

        private object get_9_NavigationView_OpenPaneLength (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OpenPaneLength;
        }
        private void set_9_NavigationView_OpenPaneLength (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OpenPaneLength = (global::System.Double) Value;
        }

        private object get_10_NavigationView_MenuItems (object instance)
        {
            return (global::System.Collections.Generic.IList<object>)((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItems;
        }

        private object get_11_NavigationView_FooterMenuItems (object instance)
        {
            return (global::System.Collections.Generic.IList<object>)((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItems;
        }

        private object get_12_NavigationView_AlwaysShowHeader (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AlwaysShowHeader;
        }
        private void set_12_NavigationView_AlwaysShowHeader (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AlwaysShowHeader = (global::System.Boolean) Value;
        }

        private object get_13_NavigationView_AutoSuggestBox (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AutoSuggestBox;
        }
        private void set_13_NavigationView_AutoSuggestBox (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AutoSuggestBox = (global::Microsoft.UI.Xaml.Controls.AutoSuggestBox) Value;
        }

        private object get_14_NavigationView_CompactModeThresholdWidth (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactModeThresholdWidth;
        }
        private void set_14_NavigationView_CompactModeThresholdWidth (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactModeThresholdWidth = (global::System.Double) Value;
        }

        private object get_15_NavigationView_CompactPaneLength (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactPaneLength;
        }
        private void set_15_NavigationView_CompactPaneLength (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactPaneLength = (global::System.Double) Value;
        }

        private object get_16_NavigationView_ContentOverlay (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ContentOverlay;
        }
        private void set_16_NavigationView_ContentOverlay (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ContentOverlay = (global::Microsoft.UI.Xaml.UIElement) Value;
        }

        private object get_17_NavigationView_DisplayMode (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).DisplayMode;
        }

        private object get_18_NavigationView_ExpandedModeThresholdWidth (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ExpandedModeThresholdWidth;
        }
        private void set_18_NavigationView_ExpandedModeThresholdWidth (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ExpandedModeThresholdWidth = (global::System.Double) Value;
        }

        private object get_19_NavigationView_FooterMenuItemsSource (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItemsSource;
        }
        private void set_19_NavigationView_FooterMenuItemsSource (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItemsSource = Value;
        }

        private object get_20_NavigationView_Header (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).Header;
        }
        private void set_20_NavigationView_Header (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).Header = Value;
        }

        private object get_21_NavigationView_HeaderTemplate (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).HeaderTemplate;
        }
        private void set_21_NavigationView_HeaderTemplate (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }

        private object get_22_NavigationView_IsBackEnabled (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackEnabled;
        }
        private void set_22_NavigationView_IsBackEnabled (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackEnabled = (global::System.Boolean) Value;
        }

        private object get_23_NavigationView_IsPaneOpen (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneOpen;
        }
        private void set_23_NavigationView_IsPaneOpen (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneOpen = (global::System.Boolean) Value;
        }

        private object get_24_NavigationView_IsPaneVisible (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneVisible;
        }
        private void set_24_NavigationView_IsPaneVisible (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneVisible = (global::System.Boolean) Value;
        }

        private object get_25_NavigationView_IsTitleBarAutoPaddingEnabled (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsTitleBarAutoPaddingEnabled;
        }
        private void set_25_NavigationView_IsTitleBarAutoPaddingEnabled (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsTitleBarAutoPaddingEnabled = (global::System.Boolean) Value;
        }

        private object get_26_NavigationView_MenuItemContainerStyle (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyle;
        }
        private void set_26_NavigationView_MenuItemContainerStyle (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyle = (global::Microsoft.UI.Xaml.Style) Value;
        }

        private object get_27_NavigationView_MenuItemContainerStyleSelector (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyleSelector;
        }
        private void set_27_NavigationView_MenuItemContainerStyleSelector (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyleSelector = (global::Microsoft.UI.Xaml.Controls.StyleSelector) Value;
        }

        private object get_28_NavigationView_MenuItemTemplate (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplate;
        }
        private void set_28_NavigationView_MenuItemTemplate (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }

        private object get_29_NavigationView_MenuItemTemplateSelector (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplateSelector;
        }
        private void set_29_NavigationView_MenuItemTemplateSelector (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector) Value;
        }

        private object get_30_NavigationView_MenuItemsSource (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemsSource;
        }
        private void set_30_NavigationView_MenuItemsSource (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemsSource = Value;
        }

        private object get_31_NavigationView_OverflowLabelMode (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OverflowLabelMode;
        }
        private void set_31_NavigationView_OverflowLabelMode (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OverflowLabelMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode) Value;
        }

        private object get_32_NavigationView_PaneCustomContent (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneCustomContent;
        }
        private void set_32_NavigationView_PaneCustomContent (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneCustomContent = (global::Microsoft.UI.Xaml.UIElement) Value;
        }

        private object get_33_NavigationView_PaneFooter (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneFooter;
        }
        private void set_33_NavigationView_PaneFooter (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneFooter = (global::Microsoft.UI.Xaml.UIElement) Value;
        }

        private object get_34_NavigationView_PaneHeader (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneHeader;
        }
        private void set_34_NavigationView_PaneHeader (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneHeader = (global::Microsoft.UI.Xaml.UIElement) Value;
        }

        private object get_35_NavigationView_PaneTitle (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneTitle;
        }
        private void set_35_NavigationView_PaneTitle (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneTitle = (global::System.String) Value;
        }

        private object get_36_NavigationView_PaneToggleButtonStyle (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneToggleButtonStyle;
        }
        private void set_36_NavigationView_PaneToggleButtonStyle (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneToggleButtonStyle = (global::Microsoft.UI.Xaml.Style) Value;
        }

        private object get_37_NavigationView_SelectedItem (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectedItem;
        }
        private void set_37_NavigationView_SelectedItem (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectedItem = Value;
        }

        private object get_38_NavigationView_SelectionFollowsFocus (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectionFollowsFocus;
        }
        private void set_38_NavigationView_SelectionFollowsFocus (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectionFollowsFocus = (global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus) Value;
        }

        private object get_39_NavigationView_SettingsItem (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SettingsItem;
        }

        private object get_40_NavigationView_ShoulderNavigationEnabled (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ShoulderNavigationEnabled;
        }
        private void set_40_NavigationView_ShoulderNavigationEnabled (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ShoulderNavigationEnabled = (global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled) Value;
        }

        private object get_41_NavigationView_TemplateSettings (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).TemplateSettings;
        }

        private object get_42_NavigationViewItem_Icon (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).Icon;
        }
        private void set_42_NavigationViewItem_Icon (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).Icon = (global::Microsoft.UI.Xaml.Controls.IconElement) Value;
        }

        private object get_43_NavigationViewItem_CompactPaneLength (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).CompactPaneLength;
        }

        private object get_44_NavigationViewItem_HasUnrealizedChildren (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).HasUnrealizedChildren;
        }
        private void set_44_NavigationViewItem_HasUnrealizedChildren (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).HasUnrealizedChildren = (global::System.Boolean) Value;
        }

        private object get_45_NavigationViewItem_InfoBadge (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).InfoBadge;
        }
        private void set_45_NavigationViewItem_InfoBadge (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).InfoBadge = (global::Microsoft.UI.Xaml.Controls.InfoBadge) Value;
        }

        private object get_46_NavigationViewItem_IsChildSelected (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsChildSelected;
        }
        private void set_46_NavigationViewItem_IsChildSelected (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsChildSelected = (global::System.Boolean) Value;
        }

        private object get_47_NavigationViewItem_IsExpanded (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsExpanded;
        }
        private void set_47_NavigationViewItem_IsExpanded (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsExpanded = (global::System.Boolean) Value;
        }

        private object get_48_NavigationViewItem_MenuItems (object instance)
        {
            return (global::System.Collections.Generic.IList<object>)((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItems;
        }

        private object get_49_NavigationViewItem_MenuItemsSource (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItemsSource;
        }
        private void set_49_NavigationViewItem_MenuItemsSource (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItemsSource = Value;
        }

        private object get_50_NavigationViewItem_SelectsOnInvoked (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).SelectsOnInvoked;
        }
        private void set_50_NavigationViewItem_SelectsOnInvoked (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).SelectsOnInvoked = (global::System.Boolean) Value;
        }

        private object get_51_NavigationViewItemBase_IsSelected (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance).IsSelected;
        }
        private void set_51_NavigationViewItemBase_IsSelected (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance).IsSelected = (global::System.Boolean) Value;
        }

        private object get_52_DashboardWindow_Hwnd (object instance)
        {
            return ((global::Sluice.DashboardWindow)instance).Hwnd;
        }

        private object get_53_InfoBar_Content (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
        }
        private void set_53_InfoBar_Content (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = Value;
        }

        private object get_54_InfoBar_Severity (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
        }
        private void set_54_InfoBar_Severity (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity) Value;
        }

        private object get_55_InfoBar_IsClosable (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
        }
        private void set_55_InfoBar_IsClosable (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (global::System.Boolean) Value;
        }

        private object get_56_InfoBar_IsOpen (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
        }
        private void set_56_InfoBar_IsOpen (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (global::System.Boolean) Value;
        }

        private object get_57_InfoBar_Message (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
        }
        private void set_57_InfoBar_Message (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (global::System.String) Value;
        }

        private object get_58_InfoBar_ActionButton (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
        }
        private void set_58_InfoBar_ActionButton (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase) Value;
        }

        private object get_59_InfoBar_CloseButtonCommand (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
        }
        private void set_59_InfoBar_CloseButtonCommand (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand) Value;
        }

        private object get_60_InfoBar_CloseButtonCommandParameter (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
        }
        private void set_60_InfoBar_CloseButtonCommandParameter (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = Value;
        }

        private object get_61_InfoBar_CloseButtonStyle (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
        }
        private void set_61_InfoBar_CloseButtonStyle (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style) Value;
        }

        private object get_62_InfoBar_ContentTemplate (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
        }
        private void set_62_InfoBar_ContentTemplate (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }

        private object get_63_InfoBar_IconSource (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
        }
        private void set_63_InfoBar_IconSource (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource) Value;
        }

        private object get_64_InfoBar_IsIconVisible (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
        }
        private void set_64_InfoBar_IsIconVisible (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (global::System.Boolean) Value;
        }

        private object get_65_InfoBar_TemplateSettings (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
        }

        private object get_66_InfoBar_Title (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
        }
        private void set_66_InfoBar_Title (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (global::System.String) Value;
        }

        private object get_67_ProgressRing_IsActive (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }
        private void set_67_ProgressRing_IsActive (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (global::System.Boolean) Value;
        }

        private object get_68_ProgressRing_IsIndeterminate (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }
        private void set_68_ProgressRing_IsIndeterminate (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (global::System.Boolean) Value;
        }

        private object get_69_ProgressRing_Maximum (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }
        private void set_69_ProgressRing_Maximum (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double) Value;
        }

        private object get_70_ProgressRing_Minimum (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }
        private void set_70_ProgressRing_Minimum (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double) Value;
        }

        private object get_71_ProgressRing_TemplateSettings (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }

        private object get_72_ProgressRing_Value (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }
        private void set_72_ProgressRing_Value (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double) Value;
        }

        private object get_73_FlyoutTemplateSelector_AppTemplate (object instance)
        {
            return ((global::Sluice.ViewModels.FlyoutTemplateSelector)instance).AppTemplate;
        }
        private void set_73_FlyoutTemplateSelector_AppTemplate (object instance, object Value)
        {
            ((global::Sluice.ViewModels.FlyoutTemplateSelector)instance).AppTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }

        private object get_74_FlyoutTemplateSelector_GroupTemplate (object instance)
        {
            return ((global::Sluice.ViewModels.FlyoutTemplateSelector)instance).GroupTemplate;
        }
        private void set_74_FlyoutTemplateSelector_GroupTemplate (object instance, object Value)
        {
            ((global::Sluice.ViewModels.FlyoutTemplateSelector)instance).GroupTemplate = (global::Microsoft.UI.Xaml.DataTemplate) Value;
        }

        private object get_75_ProgressBar_IsIndeterminate (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
        }
        private void set_75_ProgressBar_IsIndeterminate (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (global::System.Boolean) Value;
        }

        private object get_76_ProgressBar_ShowError (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
        }
        private void set_76_ProgressBar_ShowError (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (global::System.Boolean) Value;
        }

        private object get_77_ProgressBar_ShowPaused (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
        }
        private void set_77_ProgressBar_ShowPaused (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (global::System.Boolean) Value;
        }

        private object get_78_ProgressBar_TemplateSettings (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
        }

        private object get_79_InfoBadge_Value (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).Value;
        }
        private void set_79_InfoBadge_Value (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).Value = (global::System.Int32) Value;
        }

        private object get_80_InfoBadge_IconSource (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).IconSource;
        }
        private void set_80_InfoBadge_IconSource (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource) Value;
        }

        private object get_81_InfoBadge_TemplateSettings (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBadge)instance).TemplateSettings;
        }

        private object get_82_FlyoutWindow_IsOpen (object instance)
        {
            return ((global::Sluice.FlyoutWindow)instance).IsOpen;
        }

        private object get_83_FlyoutWindow_JustHidden (object instance)
        {
            return ((global::Sluice.FlyoutWindow)instance).JustHidden;
        }

        private object get_84_SelectorBar_Items (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.SelectorBar)instance).Items;
        }

        private object get_85_ItemContainer_Child (object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemContainer)instance).Child;
        }
        private void set_85_ItemContainer_Child (object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemContainer)instance).Child = (global::Microsoft.UI.Xaml.UIElement) Value;
        }
    }
}
