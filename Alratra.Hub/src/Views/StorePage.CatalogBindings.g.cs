#pragma warning disable
#pragma warning disable
#pragma warning disable
#pragma warning disable
#pragma warning disable
#pragma warning disable
#pragma warning disable
#pragma warning disable
#pragma warning disable
namespace Alratra.Hub.Views {
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Views\\StorePage.xaml")]
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Skip)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen, Version=10.0.0.0, Culture=neutral, PublicKeyToken=null", "10.0.0.0")]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
    [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.Alratra_HubVtableClasses.Alratra_Hub_Views_SettingsPageWinRTTypeDetails))]
    public partial class StorePage : global::Microsoft.Maui.Controls.ContentPage {
        /// <summary>
        /// Reads IsBrowseTab one way only. The setter is null, so the view can never write the tab
        /// state back; only the view model changes it.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ts(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                // The second value, true, tells the binding that the read worked. It is true here
                // even though the path has one step, so the binding never falls back to its
                // default value.
                return (source.IsBrowseTab, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                // Each pair of handler and property name tells the binding which object to watch
                // for PropertyChanged. Here it watches the view model itself for "IsBrowseTab", so
                // raising that name refreshes the target.
                return source;
            }

            , "IsBrowseTab")}
            );
            return bindingBase;
        }
        /// <summary>
        /// This is a second one-way binding to IsBrowseTab. Each use of the property in the markup
        /// gets its own binding object, because one binding instance cannot be attached to two
        /// targets.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase tt(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.IsBrowseTab, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "IsBrowseTab")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Reads IsInstalledTab one way. It is kept apart from IsBrowseTab, so the view model must
        /// raise PropertyChanged for both names when the tab changes, or one of them will show a
        /// stale value.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase tu(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.IsInstalledTab, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "IsInstalledTab")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Binds UpdateCount in both directions. The setter lets a target that pushes values, such
        /// as a two-way property, write an int back into the view model.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase tv(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,int>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.UpdateCount, true);
            },

            static (global::Alratra.Hub.ViewModels.StoreViewModel source, int value) =>
            {
                // Writing back goes through the view model's property setter, so any change
                // notification or side effect in that setter also runs for writes that come from
                // the view.
                source.UpdateCount=value;
            }
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "UpdateCount")}
            );
            return bindingBase;
        }
        /// <summary>
        /// This is a second binding to UpdateCount with the same getter and setter. It serves
        /// another element in the markup, such as a badge and its visibility.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase tw(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,int>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.UpdateCount, true);
            },

            static (global::Alratra.Hub.ViewModels.StoreViewModel source, int value) =>
            {
                source.UpdateCount=value;
            }
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "UpdateCount")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Another one-way read of IsInstalledTab for a different element. It watches the same
        /// property name as the binding above.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase tx(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.IsInstalledTab, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "IsInstalledTab")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Binds IsLoading both ways. A target such as an activity indicator can set the view model
        /// flag through the setter below.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ty(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.IsLoading, true);
            },

            static (global::Alratra.Hub.ViewModels.StoreViewModel source, bool value) =>
            {
                source.IsLoading=value;
            }
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "IsLoading")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Duplicate of the IsLoading binding for a second element. Both bindings watch
        /// "IsLoading", so one notification updates both.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase tz(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.IsLoading, true);
            },

            static (global::Alratra.Hub.ViewModels.StoreViewModel source, bool value) =>
            {
                source.IsLoading=value;
            }
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "IsLoading")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Binds SearchText both ways, so each edit in the search box is written straight into the
        /// view model. An empty box gives an empty string, and a null from the view model reaches
        /// the control unchanged.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ua(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.SearchText, true);
            },

            static (global::Alratra.Hub.ViewModels.StoreViewModel source, string value) =>
            {
                source.SearchText=value;
            }
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SearchText")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Reads IsSearching one way. The view cannot turn searching on or off through this
        /// binding.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ub(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,bool>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.IsSearching, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "IsSearching")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Reads AccountInitial one way. A null value is passed to the target as it is, with the
        /// success flag still true.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase uc(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.AccountInitial, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "AccountInitial")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Reads AccountLabel one way, with the same null handling as AccountInitial.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ud(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.AccountLabel, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "AccountLabel")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Reads SpotlightEyebrow one way. The view model must raise "SpotlightEyebrow" itself; a
        /// change of SpotlightGame alone does not refresh this text.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ue(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.SpotlightEyebrow, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SpotlightEyebrow")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Two-step path SpotlightGame.Name. The binding watches two things: the view model for
        /// "SpotlightGame" and the current game for "Name".
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase uf(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                // With no spotlight game, the ?. makes the value null and the success flag stays
                // true. The label then shows null instead of keeping the old name or using a
                // fallback value.
                return (source.SpotlightGame?.Name, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SpotlightGame"), new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                // This handler returns the current SpotlightGame, so the binding moves its "Name"
                // listener whenever the game object is replaced. When the game is null, there is
                // nothing to listen to.
                return source.SpotlightGame;
            }

            , "Name")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Same two-step pattern for Facts. Swapping SpotlightGame and changing Facts on the
        /// current game both refresh the target.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ug(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.SpotlightGame?.Facts, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SpotlightGame"), new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source.SpotlightGame;
            }

            , "Facts")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Same two-step pattern for Description, with null shown when there is no spotlight game.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase uh(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.SpotlightGame?.Description, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SpotlightGame"), new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source.SpotlightGame;
            }

            , "Description")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Same two-step pattern for ActionLabel. The button text becomes null while SpotlightGame
        /// is null.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ui(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.SpotlightGame?.ActionLabel, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SpotlightGame"), new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source.SpotlightGame;
            }

            , "ActionLabel")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Same two-step pattern for StatusText.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase uj(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.SpotlightGame?.StatusText, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "SpotlightGame"), new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source.SpotlightGame;
            }

            , "StatusText")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Binds the Spotlight collection one way. Replacing the whole collection needs a
        /// "Spotlight" notification, while adding or removing items is reported by the
        /// ObservableCollection itself.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase uk(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.StoreViewModel,global::System.Collections.ObjectModel.ObservableCollection<global::Alratra.Hub.ViewModels.SpotlightItem>>(
            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return (source.Spotlight, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreViewModel, object>, string>(

            static (global::Alratra.Hub.ViewModels.StoreViewModel source) =>
            {
                return source;
            }

            , "Spotlight")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Binds each carousel item to itself. The handler array is empty, so this binding never
        /// re-reads; the item is fixed for the lifetime of its template.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase ul(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.SpotlightItem,global::Alratra.Hub.ViewModels.SpotlightItem>(
            static (global::Alratra.Hub.ViewModels.SpotlightItem source) =>
            {
                return (source, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.SpotlightItem, object>, string>[0]
            );
            return bindingBase;
        }
        /// <summary>
        /// Binds SpotlightItem.IsCurrent both ways, so the template can mark an item current and
        /// the view model sees the change. Other items are not cleared by this binding.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase um(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.SpotlightItem,bool>(
            static (global::Alratra.Hub.ViewModels.SpotlightItem source) =>
            {
                return (source.IsCurrent, true);
            },

            static (global::Alratra.Hub.ViewModels.SpotlightItem source, bool value) =>
            {
                source.IsCurrent=value;
            }
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.SpotlightItem, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.SpotlightItem, object>, string>(

            static (global::Alratra.Hub.ViewModels.SpotlightItem source) =>
            {
                return source;
            }

            , "IsCurrent")}
            );
            return bindingBase;
        }
        /// <summary>
        /// Two-step path Game.CoverUrl on each item. It watches the item for "Game" and the game
        /// for "CoverUrl", so replacing the game or changing its URL reloads the image.
        /// </summary>
        static global::Microsoft.Maui.Controls.BindingBase un(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
            var bindingBase = 
            new global::Microsoft.Maui.Controls.Internals.TypedBinding <global::Alratra.Hub.ViewModels.SpotlightItem,string>(
            static (global::Alratra.Hub.ViewModels.SpotlightItem source) =>
            {
                // Unlike the spotlight paths above, this uses no ?. on Game, so the item's Game is
                // read directly.
                return (source.Game.CoverUrl, true);
            },

            setter: null
            ,new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.SpotlightItem, object>, string>[]{new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.SpotlightItem, object>, string>(

            static (global::Alratra.Hub.ViewModels.SpotlightItem source) =>
            {
                return source;
            }

            , "Game"), new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.SpotlightItem, object>, string>(
            static (global::Alratra.Hub.ViewModels.SpotlightItem source) =>
            {
                return source.Game;
            }

            , "CoverUrl")}
            );
            return bindingBase;
        }
    }
}
#pragma warning restore
#pragma warning restore
#pragma warning restore
#pragma warning restore
#pragma warning restore
#pragma warning restore
#pragma warning restore
#pragma warning restore
#pragma warning restore
