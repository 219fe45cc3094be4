using Alratra.Hub.ViewModels;

namespace Alratra.Hub.Views;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Alratra.Hub.ViewModels;
using Alratra.Hub.Core.Models;
using static Microsoft.Maui.Controls.Grid;

public partial class StorePage : ContentPage {
	internal static global::Microsoft.Maui.Controls.BindingBase wd(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// The getter returns the value with true to say the path resolved. Each handler pair names
		// a property the binding listens to on the object its function returns, from the root
		// inward. If Game or Game.Game is replaced, the count is read again from the new objects.
		// The setter is null, so the binding is one-way and nothing is written back.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, int> result_ = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, int>( @source => (@source.Game.Game.DownloadCount, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "Game"),new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source.Game)!, "Game"),new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source.Game.Game)!, "DownloadCount")} );
		// Only StringFormat is taken from the markup extension. Other settings on it, such as a
		// converter or fallback, are ignored here.
		result_.StringFormat = extension.StringFormat;
		return result_;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase we(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// The setter makes this binding able to write Languages back, in two-way mode. It listens
		// only to Languages on the view model itself.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, string>( @source => (@source.Languages, true), (@source, @value) => @source.Languages = @value, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "Languages")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wf(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// Orientation has a setter like Languages, so it can be written back in two-way mode.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, string>( @source => (@source.Orientation, true), (@source, @value) => @source.Orientation = @value, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "Orientation")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wg(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// This follows two levels, Game and then InputDevices. It is one-way, so the list is only
		// read.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, global::System.Collections.Generic.IReadOnlyList<global::Alratra.Hub.ViewModels.InputDeviceBadge>>( @source => (@source.Game.InputDevices, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "Game"),new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source.Game)!, "InputDevices")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wh(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// This reads the badge's Description one-way.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.InputDeviceBadge, string>( @source => (@source.Description, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>(@source => @source)!, "Description")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wi(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// Same path and type as the binding above, so either one can be changed without affecting
		// the other.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.InputDeviceBadge, string>( @source => (@source.Description, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>(@source => @source)!, "Description")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wj(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// IsRequired is read-only here, and a badge is rebound only when IsRequired raises a
		// change.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.InputDeviceBadge, bool>( @source => (@source.IsRequired, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>(@source => @source)!, "IsRequired")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wk(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// The Icon is a Geometry, bound one-way.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.InputDeviceBadge, global::Microsoft.Maui.Controls.Shapes.Geometry>( @source => (@source.Icon, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.InputDeviceBadge, object>(@source => @source)!, "Icon")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wl(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// HasWebsite is one-way. It changes on screen only when the view model raises a change for
		// HasWebsite, not for Website.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, bool>( @source => (@source.HasWebsite, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "HasWebsite")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wm(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// Website has a setter, so it can be written back. HasWebsite is bound on its own and is
		// not derived here.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, string>( @source => (@source.Website, true), (@source, @value) => @source.Website = @value, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "Website")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wn(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// IsLoading has a setter, so a two-way target can write the loading flag back into the
		// view model.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, bool>( @source => (@source.IsLoading, true), (@source, @value) => @source.IsLoading = @value, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "IsLoading")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wo(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// HasMedia is one-way. It is updated on its own change notification, not by changes to the
		// Media collection.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, bool>( @source => (@source.HasMedia, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "HasMedia")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wp(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// MediaCaption is a one-way string read from the view model root.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, string>( @source => (@source.MediaCaption, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "MediaCaption")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wq(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// CurrentImage is a string that is read only. The view never sets it.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, string>( @source => (@source.CurrentImage, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "CurrentImage")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wr(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// The null-conditional and "?? false" make a missing CurrentMedia show as false instead of
		// failing. Two handlers are registered: changing CurrentMedia re-evaluates, and so does
		// HasCaption changing on whichever item is current.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, bool> result_ = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, bool>( @source => (@source.CurrentMedia?.HasCaption ?? false, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "CurrentMedia"),new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source.CurrentMedia)!, "HasCaption")} );
		// FallbackValue is copied so that the markup can set what shows when the value cannot be
		// resolved. Unlike the download count, no StringFormat is carried over.
		result_.FallbackValue = extension.FallbackValue;
		return result_;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase ws(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// With no current media the caption is null. The handlers follow both CurrentMedia and its
		// Caption, like the HasCaption binding above.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, string>( @source => (@source.CurrentMedia?.Caption, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "CurrentMedia"),new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source.CurrentMedia)!, "Caption")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wt(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// This follows the Media collection one-way. Replacing the collection rebinds. Adding or
		// removing items relies on the collection's own change notifications, not this binding.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreDetailViewModel, global::System.Collections.ObjectModel.ObservableCollection<global::Alratra.Hub.ViewModels.StoreMediaItem>>( @source => (@source.Media, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreDetailViewModel, object>(@source => @source)!, "Media")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wu(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// The empty handler array means the binding watches no property. It passes the item itself
		// and changes only when the item's binding context changes.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreMediaItem, global::Alratra.Hub.ViewModels.StoreMediaItem>( @source => (@source, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>, string>[] {} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wv(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// IsCurrent is two-way on each media item, so the view can set which item is current.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreMediaItem, bool>( @source => (@source.IsCurrent, true), (@source, @value) => @source.IsCurrent = @value, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>(@source => @source)!, "IsCurrent")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase ww(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// IsFocused is two-way, so the view can write focus changes back to the item.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreMediaItem, bool>( @source => (@source.IsFocused, true), (@source, @value) => @source.IsFocused = @value, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>(@source => @source)!, "IsFocused")} );
	}

	internal static global::Microsoft.Maui.Controls.BindingBase wx(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension)
	{
		_ = extension;
		// Thumbnail is read one-way from each media item.
		return new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::Alratra.Hub.ViewModels.StoreMediaItem, string>( @source => (@source.Thumbnail, true), null, new global::System.Tuple<global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>, string>[] {new(new global::System.Func<global::Alratra.Hub.ViewModels.StoreMediaItem, object>(@source => @source)!, "Thumbnail")} );
	}
}
