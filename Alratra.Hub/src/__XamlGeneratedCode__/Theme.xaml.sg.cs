/*
 * A generated resource dictionary for the Theme.xaml styles, plus helpers used by generated
 * binding code to decide whether a binding needs a setter that writes values back to its source.
 */
namespace __XamlGeneratedCode__
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Resources\\Styles\\Theme.xaml")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class __Type9F4380E0AF8A258E : global::Microsoft.Maui.Controls.ResourceDictionary
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        public __Type9F4380E0AF8A258E()
        {
            // Builds the dictionary's resources from the compiled Theme.xaml when it is
            // constructed.
            InitializeComponent();
        }
    }
}
namespace Microsoft.Maui.Controls.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.BindingSourceGen, Version=10.0.0.0, Culture=neutral, PublicKeyToken=null", "10.0.0.0")]
    internal static class GeneratedBindingInterceptors
    {
        /// <summary>
        /// TwoWay and OneWayToSource always write back; Default defers to the property's own
        /// default mode, so Default on a property that defaults to TwoWay gives true, and on one
        /// that defaults to OneWay gives false.
        /// </summary>
        private static bool ShouldUseSetter(global::Microsoft.Maui.Controls.BindingMode mode, global::Microsoft.Maui.Controls.BindableProperty bindableProperty)
        {
            return (mode == BindingMode.TwoWay || mode == BindingMode.OneWayToSource || (mode == BindingMode.Default && (bindableProperty.DefaultBindingMode == BindingMode.TwoWay || bindableProperty.DefaultBindingMode == BindingMode.OneWayToSource)));
        }

        /// <summary>
        /// With no property to inspect, Default is counted as writing back, so only OneWay and
        /// OneTime give false.
        /// </summary>
        private static bool ShouldUseSetter(global::Microsoft.Maui.Controls.BindingMode mode)
        {
            return (mode == BindingMode.TwoWay || mode == BindingMode.OneWayToSource || mode == BindingMode.Default);
        }
    }
}
