#pragma warning disable CS0436
namespace WinUIEx.WinUIEx_XamlTypeInfo
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2408")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal class XamlTypeInfoProvider
    {
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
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

                if (xamlType == null ||
                    (xamlType is global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType xut1 && xut1.IsReturnTypeStub && !xut1.IsLocalType))
                {
                    // Check other providers for this type and return that if found.
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherXamlType = CheckOtherMetadataProvidersForType(type);
                    if (otherXamlType != null)
                    {
                        if (otherXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherXamlType;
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

            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;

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

                if (xamlType == null ||
                    (xamlType is global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType xut1 && xut1.IsReturnTypeStub && !xut1.IsLocalType))
                {
                    // Check other providers for this type and return that if found.
                    global::Microsoft.UI.Xaml.Markup.IXamlType otherXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (otherXamlType != null)
                    {
                        if (otherXamlType.IsConstructible || xamlType == null)
                        {
                            xamlType = otherXamlType;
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

            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember = null;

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

        private System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers = new System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember>();
        private string[] _typeNameTable = null;
        private global::System.Type[] _typeTable = null;

        private void InitTypeTables()
        {
            _typeNameTable = new string[21];
            _typeNameTable[0] = "WinUIEx.TitleBar";
            _typeNameTable[1] = "Microsoft.UI.Xaml.Controls.Control";
            _typeNameTable[2] = "Microsoft.UI.Xaml.Controls.IconSource";
            _typeNameTable[3] = "Object";
            _typeNameTable[4] = "String";
            _typeNameTable[5] = "Boolean";
            _typeNameTable[6] = "WinUIEx.TitleBarTemplateSettings";
            _typeNameTable[7] = "Microsoft.UI.Xaml.DependencyObject";
            _typeNameTable[8] = "Windows.UI.Color";
            _typeNameTable[9] = "System.ValueType";
            _typeNameTable[10] = "Byte";
            _typeNameTable[11] = "Microsoft.UI.Xaml.Controls.Button";
            _typeNameTable[12] = "Microsoft.UI.Xaml.Controls.AnimatedIcon";
            _typeNameTable[13] = "Microsoft.UI.Xaml.Controls.IconElement";
            _typeNameTable[14] = "Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2";
            _typeNameTable[15] = "Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource";
            _typeNameTable[16] = "System.Collections.Generic.IReadOnlyDictionary`2<String, Double>";
            _typeNameTable[17] = "Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource";
            _typeNameTable[18] = "Microsoft.UI.Xaml.Controls.TreeViewNode";
            _typeNameTable[19] = "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>";
            _typeNameTable[20] = "Int32";

            _typeTable = new global::System.Type[21];
            _typeTable[0] = typeof(global::WinUIEx.TitleBar);
            _typeTable[1] = typeof(global::Microsoft.UI.Xaml.Controls.Control);
            _typeTable[2] = typeof(global::Microsoft.UI.Xaml.Controls.IconSource);
            _typeTable[3] = typeof(global::System.Object);
            _typeTable[4] = typeof(global::System.String);
            _typeTable[5] = typeof(global::System.Boolean);
            _typeTable[6] = typeof(global::WinUIEx.TitleBarTemplateSettings);
            _typeTable[7] = typeof(global::Microsoft.UI.Xaml.DependencyObject);
            _typeTable[8] = typeof(global::Windows.UI.Color);
            _typeTable[9] = typeof(global::System.ValueType);
            _typeTable[10] = typeof(global::System.Byte);
            _typeTable[11] = typeof(global::Microsoft.UI.Xaml.Controls.Button);
            _typeTable[12] = typeof(global::Microsoft.UI.Xaml.Controls.AnimatedIcon);
            _typeTable[13] = typeof(global::Microsoft.UI.Xaml.Controls.IconElement);
            _typeTable[14] = typeof(global::Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2);
            _typeTable[15] = typeof(global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource);
            _typeTable[16] = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, double>);
            _typeTable[17] = typeof(global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource);
            _typeTable[18] = typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode);
            _typeTable[19] = typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>);
            _typeTable[20] = typeof(global::System.Int32);
        }

        private int LookupTypeIndexByName(string typeName)
        {
            if (_typeNameTable == null)
            {
                InitTypeTables();
            }

            for (int i=0; i<_typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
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

            for (int i=0; i<_typeTable.Length; i++)
            {
                if (type == _typeTable[i])
                {
                    return i;
                }
            }

            return -1;
        }
        private object Activate_0_TitleBar() { return new global::WinUIEx.TitleBar(); }
        private object Activate_6_TitleBarTemplateSettings() { return new global::WinUIEx.TitleBarTemplateSettings(); }
        private object Activate_12_AnimatedIcon() { return new global::Microsoft.UI.Xaml.Controls.AnimatedIcon(); }
        private object Activate_15_AnimatedGlobalNavigationButtonVisualSource() { return new global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource(); }
        private object Activate_17_AnimatedBackVisualSource() { return new global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource(); }
        private object Activate_18_TreeViewNode() { return new global::Microsoft.UI.Xaml.Controls.TreeViewNode(); }
        private void StaticInitializer_0_TitleBar() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::WinUIEx.TitleBar).TypeHandle); }
        private void StaticInitializer_6_TitleBarTemplateSettings() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::WinUIEx.TitleBarTemplateSettings).TypeHandle); }
        private void StaticInitializer_8_Color() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle); }
        private void StaticInitializer_9_ValueType() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle); }
        private void StaticInitializer_10_Byte() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Byte).TypeHandle); }
        private void StaticInitializer_12_AnimatedIcon() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.AnimatedIcon).TypeHandle); }
        private void StaticInitializer_14_IAnimatedVisualSource2() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2).TypeHandle); }
        private void StaticInitializer_15_AnimatedGlobalNavigationButtonVisualSource() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource).TypeHandle); }
        private void StaticInitializer_16_IReadOnlyDictionary() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, double>).TypeHandle); }
        private void StaticInitializer_17_AnimatedBackVisualSource() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource).TypeHandle); }
        private void StaticInitializer_18_TreeViewNode() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode).TypeHandle); }
        private void StaticInitializer_19_IList() { global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>).TypeHandle); }
        private void VectorAdd_19_IList(object instance, object item)
        {
            global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode> collection = (global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance;
            global::Microsoft.UI.Xaml.Controls.TreeViewNode newItem = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)item;
            collection.Add(newItem);
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType xamlType = null;
            global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType;
            string typeName = _typeNameTable[typeIndex];
            global::System.Type type = _typeTable[typeIndex];

            switch (typeIndex)
            {
            case 0:
                {// WinUIEx.TitleBar
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userType.Activator = Activate_0_TitleBar;
                    userType.StaticInitializer = StaticInitializer_0_TitleBar;
                    userType.AddMemberName("IconSource");
                    userType.AddMemberName("Header");
                    userType.AddMemberName("Title");
                    userType.AddMemberName("Subtitle");
                    userType.AddMemberName("Content");
                    userType.AddMemberName("Footer");
                    userType.AddMemberName("IsBackButtonVisible");
                    userType.AddMemberName("IsBackEnabled");
                    userType.AddMemberName("IsPaneToggleButtonVisible");
                    userType.AddMemberName("TemplateSettings");
                    userType.SetIsLocalType();
                    xamlType = userType;
                }
                break;

            case 1: // Microsoft.UI.Xaml.Controls.Control
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 2:
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 3:
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 4:
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 5:
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 6:
                {// WinUIEx.TitleBarTemplateSettings
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.Activator = Activate_6_TitleBarTemplateSettings;
                    userType.StaticInitializer = StaticInitializer_6_TitleBarTemplateSettings;
                    userType.SetIsReturnTypeStub();
                    userType.SetIsLocalType();
                    xamlType = userType;
                }
                break;

            case 7: // Microsoft.UI.Xaml.DependencyObject
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 8:
                {// Windows.UI.Color
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_8_Color;
                    userType.AddMemberName("A");
                    userType.AddMemberName("R");
                    userType.AddMemberName("G");
                    userType.AddMemberName("B");
                    xamlType = userType;
                }
                break;

            case 9: // System.ValueType
                userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                userType.StaticInitializer = StaticInitializer_9_ValueType;
                xamlType = userType;
                break;

            case 10: // Byte
                {
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("System.ValueType"));
                    userType.StaticInitializer = StaticInitializer_10_Byte;
                    userType.SetIsReturnTypeStub();
                    xamlType = userType;
                }
                break;

            case 11: // Microsoft.UI.Xaml.Controls.Button
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 12:
                {// Microsoft.UI.Xaml.Controls.AnimatedIcon
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.IconElement"));
                    userType.Activator = Activate_12_AnimatedIcon;
                    userType.StaticInitializer = StaticInitializer_12_AnimatedIcon;
                    userType.SetContentPropertyName("Microsoft.UI.Xaml.Controls.AnimatedIcon.Source");
                    userType.AddMemberName("Source");
                    userType.AddMemberName("FallbackIconSource");
                    userType.AddMemberName("MirroredWhenRightToLeft");
                    userType.AddMemberName("State");
                    xamlType = userType;
                }
                break;

            case 13: // Microsoft.UI.Xaml.Controls.IconElement
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;

            case 14: // Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2
                {
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, null /* baseType */);
                    userType.StaticInitializer = StaticInitializer_14_IAnimatedVisualSource2;
                    userType.SetIsReturnTypeStub();
                    xamlType = userType;
                }
                break;

            case 15:
                {// Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_15_AnimatedGlobalNavigationButtonVisualSource;
                    userType.StaticInitializer = StaticInitializer_15_AnimatedGlobalNavigationButtonVisualSource;
                    userType.AddMemberName("Markers");
                    xamlType = userType;
                }
                break;

            case 16: // System.Collections.Generic.IReadOnlyDictionary<String, Double>
                {
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, null /* baseType */);
                    userType.StaticInitializer = StaticInitializer_16_IReadOnlyDictionary;
                    userType.SetIsReturnTypeStub();
                    xamlType = userType;
                }
                break;

            case 17:
                {// Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Object"));
                    userType.Activator = Activate_17_AnimatedBackVisualSource;
                    userType.StaticInitializer = StaticInitializer_17_AnimatedBackVisualSource;
                    userType.AddMemberName("Markers");
                    xamlType = userType;
                }
                break;

            case 18:
                {// Microsoft.UI.Xaml.Controls.TreeViewNode
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userType.Activator = Activate_18_TreeViewNode;
                    userType.StaticInitializer = StaticInitializer_18_TreeViewNode;
                    userType.AddMemberName("Children");
                    userType.AddMemberName("Content");
                    userType.AddMemberName("Depth");
                    userType.AddMemberName("HasChildren");
                    userType.AddMemberName("HasUnrealizedChildren");
                    userType.AddMemberName("IsExpanded");
                    userType.AddMemberName("Parent");
                    userType.SetIsBindable();
                    xamlType = userType;
                }
                break;

            case 19: // System.Collections.Generic.IList<Microsoft.UI.Xaml.Controls.TreeViewNode>
                {
                    userType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType(this, typeName, type, null /* baseType */);
                    userType.StaticInitializer = StaticInitializer_19_IList;
                    userType.CollectionAdd = VectorAdd_19_IList;
                    userType.SetIsReturnTypeStub();
                    xamlType = userType;
                }
                break;

            case 20: // Int32
                xamlType = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlSystemBaseType(typeName, type);
                break;
            }
            return xamlType;
        }
        private System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        private System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(_otherProviders == null)
                {
                    System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> otherProviders = new System.Collections.Generic.List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();
                    Microsoft.UI.Xaml.Markup.IXamlMetadataProvider thirdPartyProvider_Xaml;
                    thirdPartyProvider_Xaml = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    otherProviders.Add(thirdPartyProvider_Xaml);
                    _otherProviders = otherProviders;
                }
                return _otherProviders;
            }
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType unconstructibleXamlType = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                foundXamlType = provider.GetXamlType(typeName);
                if (foundXamlType != null)
                {
                    if (foundXamlType.IsConstructible)
                    {
                        return foundXamlType;
                    }
                    else
                    {
                        unconstructibleXamlType = foundXamlType;
                    }
                }
            }
            return unconstructibleXamlType;
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType unconstructibleXamlType = null;
            foreach (global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider provider in OtherProviders)
            {
                foundXamlType = provider.GetXamlType(type);
                if (foundXamlType != null)
                {
                    if (foundXamlType.IsConstructible)
                    {
                        return foundXamlType;
                    }
                    else
                    {
                        unconstructibleXamlType = foundXamlType;
                    }
                }
            }
            return unconstructibleXamlType;
        }

        private object get_0_TitleBar_IconSource(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.IconSource;
        }
        private void set_0_TitleBar_IconSource(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_1_TitleBar_Header(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.Header;
        }
        private void set_1_TitleBar_Header(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.Header = (global::System.Object)Value;
        }
        private object get_2_TitleBar_Title(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.Title;
        }
        private void set_2_TitleBar_Title(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.Title = (global::System.String)Value;
        }
        private object get_3_TitleBar_Subtitle(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.Subtitle;
        }
        private void set_3_TitleBar_Subtitle(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.Subtitle = (global::System.String)Value;
        }
        private object get_4_TitleBar_Content(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.Content;
        }
        private void set_4_TitleBar_Content(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.Content = (global::System.Object)Value;
        }
        private object get_5_TitleBar_Footer(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.Footer;
        }
        private void set_5_TitleBar_Footer(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.Footer = (global::System.Object)Value;
        }
        private object get_6_TitleBar_IsBackButtonVisible(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.IsBackButtonVisible;
        }
        private void set_6_TitleBar_IsBackButtonVisible(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.IsBackButtonVisible = (global::System.Boolean)Value;
        }
        private object get_7_TitleBar_IsBackEnabled(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.IsBackEnabled;
        }
        private void set_7_TitleBar_IsBackEnabled(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.IsBackEnabled = (global::System.Boolean)Value;
        }
        private object get_8_TitleBar_IsPaneToggleButtonVisible(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.IsPaneToggleButtonVisible;
        }
        private void set_8_TitleBar_IsPaneToggleButtonVisible(object instance, object Value)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            that.IsPaneToggleButtonVisible = (global::System.Boolean)Value;
        }
        private object get_9_TitleBar_TemplateSettings(object instance)
        {
            var that = (global::WinUIEx.TitleBar)instance;
            return that.TemplateSettings;
        }
        private object get_10_Color_A(object instance)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            return that.A;
        }
        private void set_10_Color_A(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.A = (global::System.Byte)Value;
        }
        private object get_11_Color_R(object instance)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            return that.R;
        }
        private void set_11_Color_R(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.R = (global::System.Byte)Value;
        }
        private object get_12_Color_G(object instance)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            return that.G;
        }
        private void set_12_Color_G(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.G = (global::System.Byte)Value;
        }
        private object get_13_Color_B(object instance)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            return that.B;
        }
        private void set_13_Color_B(object instance, object Value)
        {
            global::Windows.UI.Color that = (global::Windows.UI.Color)instance;
            that.B = (global::System.Byte)Value;
        }
        private object get_14_AnimatedIcon_Source(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedIcon)instance;
            return that.Source;
        }
        private void set_14_AnimatedIcon_Source(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedIcon)instance;
            that.Source = (global::Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2)Value;
        }
        private object get_15_AnimatedIcon_FallbackIconSource(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedIcon)instance;
            return that.FallbackIconSource;
        }
        private void set_15_AnimatedIcon_FallbackIconSource(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedIcon)instance;
            that.FallbackIconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)Value;
        }
        private object get_16_AnimatedIcon_MirroredWhenRightToLeft(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedIcon)instance;
            return that.MirroredWhenRightToLeft;
        }
        private void set_16_AnimatedIcon_MirroredWhenRightToLeft(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedIcon)instance;
            that.MirroredWhenRightToLeft = (global::System.Boolean)Value;
        }
        private object get_17_AnimatedIcon_State(object instance)
        {
            return global::Microsoft.UI.Xaml.Controls.AnimatedIcon.GetState((global::Microsoft.UI.Xaml.DependencyObject)instance);
        }
        private void set_17_AnimatedIcon_State(object instance, object Value)
        {
            global::Microsoft.UI.Xaml.Controls.AnimatedIcon.SetState((global::Microsoft.UI.Xaml.DependencyObject)instance, (global::System.String)Value);
        }
        private object get_18_AnimatedGlobalNavigationButtonVisualSource_Markers(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource)instance;
            return that.Markers;
        }
        private object get_19_AnimatedBackVisualSource_Markers(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource)instance;
            return that.Markers;
        }
        private object get_20_TreeViewNode_Children(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Children;
        }
        private object get_21_TreeViewNode_Content(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Content;
        }
        private void set_21_TreeViewNode_Content(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            that.Content = (global::System.Object)Value;
        }
        private object get_22_TreeViewNode_Depth(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Depth;
        }
        private object get_23_TreeViewNode_HasChildren(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.HasChildren;
        }
        private object get_24_TreeViewNode_HasUnrealizedChildren(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.HasUnrealizedChildren;
        }
        private void set_24_TreeViewNode_HasUnrealizedChildren(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            that.HasUnrealizedChildren = (global::System.Boolean)Value;
        }
        private object get_25_TreeViewNode_IsExpanded(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.IsExpanded;
        }
        private void set_25_TreeViewNode_IsExpanded(object instance, object Value)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            that.IsExpanded = (global::System.Boolean)Value;
        }
        private object get_26_TreeViewNode_Parent(object instance)
        {
            var that = (global::Microsoft.UI.Xaml.Controls.TreeViewNode)instance;
            return that.Parent;
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlMember CreateXamlMember(string longMemberName)
        {
            global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember xamlMember = null;
            switch (longMemberName)
            {
            case "WinUIEx.TitleBar.IconSource":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "IconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_0_TitleBar_IconSource;
                    xamlMember.Setter = set_0_TitleBar_IconSource;
                }
                break;
            case "WinUIEx.TitleBar.Header":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Header", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_1_TitleBar_Header;
                    xamlMember.Setter = set_1_TitleBar_Header;
                }
                break;
            case "WinUIEx.TitleBar.Title":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Title", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_2_TitleBar_Title;
                    xamlMember.Setter = set_2_TitleBar_Title;
                }
                break;
            case "WinUIEx.TitleBar.Subtitle":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Subtitle", "String");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_3_TitleBar_Subtitle;
                    xamlMember.Setter = set_3_TitleBar_Subtitle;
                }
                break;
            case "WinUIEx.TitleBar.Content":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_4_TitleBar_Content;
                    xamlMember.Setter = set_4_TitleBar_Content;
                }
                break;
            case "WinUIEx.TitleBar.Footer":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Footer", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_5_TitleBar_Footer;
                    xamlMember.Setter = set_5_TitleBar_Footer;
                }
                break;
            case "WinUIEx.TitleBar.IsBackButtonVisible":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "IsBackButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_6_TitleBar_IsBackButtonVisible;
                    xamlMember.Setter = set_6_TitleBar_IsBackButtonVisible;
                }
                break;
            case "WinUIEx.TitleBar.IsBackEnabled":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "IsBackEnabled", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_7_TitleBar_IsBackEnabled;
                    xamlMember.Setter = set_7_TitleBar_IsBackEnabled;
                }
                break;
            case "WinUIEx.TitleBar.IsPaneToggleButtonVisible":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "IsPaneToggleButtonVisible", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_8_TitleBar_IsPaneToggleButtonVisible;
                    xamlMember.Setter = set_8_TitleBar_IsPaneToggleButtonVisible;
                }
                break;
            case "WinUIEx.TitleBar.TemplateSettings":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("WinUIEx.TitleBar");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "TemplateSettings", "WinUIEx.TitleBarTemplateSettings");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_9_TitleBar_TemplateSettings;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Windows.UI.Color.A":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "A", "Byte");
                    xamlMember.Getter = get_10_Color_A;
                    xamlMember.Setter = set_10_Color_A;
                }
                break;
            case "Windows.UI.Color.R":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "R", "Byte");
                    xamlMember.Getter = get_11_Color_R;
                    xamlMember.Setter = set_11_Color_R;
                }
                break;
            case "Windows.UI.Color.G":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "G", "Byte");
                    xamlMember.Getter = get_12_Color_G;
                    xamlMember.Setter = set_12_Color_G;
                }
                break;
            case "Windows.UI.Color.B":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Windows.UI.Color");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "B", "Byte");
                    xamlMember.Getter = get_13_Color_B;
                    xamlMember.Setter = set_13_Color_B;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.AnimatedIcon.Source":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.AnimatedIcon");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Source", "Microsoft.UI.Xaml.Controls.IAnimatedVisualSource2");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_14_AnimatedIcon_Source;
                    xamlMember.Setter = set_14_AnimatedIcon_Source;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.AnimatedIcon.FallbackIconSource":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.AnimatedIcon");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "FallbackIconSource", "Microsoft.UI.Xaml.Controls.IconSource");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_15_AnimatedIcon_FallbackIconSource;
                    xamlMember.Setter = set_15_AnimatedIcon_FallbackIconSource;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.AnimatedIcon.MirroredWhenRightToLeft":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.AnimatedIcon");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "MirroredWhenRightToLeft", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_16_AnimatedIcon_MirroredWhenRightToLeft;
                    xamlMember.Setter = set_16_AnimatedIcon_MirroredWhenRightToLeft;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.AnimatedIcon.State":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.AnimatedIcon");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "State", "String");
                    xamlMember.SetTargetTypeName("Microsoft.UI.Xaml.DependencyObject");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.SetIsAttachable();
                    xamlMember.Getter = get_17_AnimatedIcon_State;
                    xamlMember.Setter = set_17_AnimatedIcon_State;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource.Markers":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedGlobalNavigationButtonVisualSource");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Markers", "System.Collections.Generic.IReadOnlyDictionary`2<String, Double>");
                    xamlMember.Getter = get_18_AnimatedGlobalNavigationButtonVisualSource_Markers;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource.Markers":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.AnimatedVisuals.AnimatedBackVisualSource");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Markers", "System.Collections.Generic.IReadOnlyDictionary`2<String, Double>");
                    xamlMember.Getter = get_19_AnimatedBackVisualSource_Markers;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Children":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Children", "System.Collections.Generic.IList`1<Microsoft.UI.Xaml.Controls.TreeViewNode>");
                    xamlMember.Getter = get_20_TreeViewNode_Children;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Content":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Content", "Object");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_21_TreeViewNode_Content;
                    xamlMember.Setter = set_21_TreeViewNode_Content;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Depth":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Depth", "Int32");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_22_TreeViewNode_Depth;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasChildren":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "HasChildren", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_23_TreeViewNode_HasChildren;
                    xamlMember.SetIsReadOnly();
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.HasUnrealizedChildren":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "HasUnrealizedChildren", "Boolean");
                    xamlMember.Getter = get_24_TreeViewNode_HasUnrealizedChildren;
                    xamlMember.Setter = set_24_TreeViewNode_HasUnrealizedChildren;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.IsExpanded":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "IsExpanded", "Boolean");
                    xamlMember.SetIsDependencyProperty();
                    xamlMember.Getter = get_25_TreeViewNode_IsExpanded;
                    xamlMember.Setter = set_25_TreeViewNode_IsExpanded;
                }
                break;
            case "Microsoft.UI.Xaml.Controls.TreeViewNode.Parent":
                {
                    global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType userType = (global::WinUIEx.WinUIEx_XamlTypeInfo.XamlUserType)GetXamlTypeByName("Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember = new global::WinUIEx.WinUIEx_XamlTypeInfo.XamlMember(this, "Parent", "Microsoft.UI.Xaml.Controls.TreeViewNode");
                    xamlMember.Getter = get_26_TreeViewNode_Parent;
                    xamlMember.SetIsReadOnly();
                }
                break;
            }
            return xamlMember;
        }
    }
}

#pragma warning restore CS0436
