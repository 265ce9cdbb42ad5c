/*
 * Turns a translation key into a one-way WPF binding on the shared localization source, so the
 * bound text refreshes whenever the language changes.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace QuaroTro
{
    [MarkupExtensionReturnType(typeof(object))]
    public class LocExtension : MarkupExtension
    {
        [ConstructorArgument("key")]
        public string Key { get; set; } = string.Empty;

        public LocExtension()
        {
        }

        public LocExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The path "[Key]" targets the source's string indexer, with Key inserted verbatim.
            var binding = new Binding($"[{Key}]")
            {
                Source = LocalizationManager.Observable,
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }
}
