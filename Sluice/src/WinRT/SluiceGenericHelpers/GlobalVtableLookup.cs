/*
 * Hooks two type lookups into C#/WinRT's ComWrappers support when the module loads. One maps a
 * managed type to the COM interface entries (IID plus vtable pointer) it exposes, and the other
 * maps it to the Windows Runtime class name it reports. Both identify the type only by comparing
 * Type.ToString() against fixed full names, and return null for anything not named. The names
 * cover specific lists, read-only and observable collections, dictionaries, enumerator adapters, a
 * string array and controller classes. Every type name tested in one method is also tested in the
 * other, though the groupings differ in two places.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ABI.System;
using ABI.System.Collections;
using ABI.System.Collections.Generic;
using ABI.System.Collections.Specialized;
using ABI.System.ComponentModel;
using ComInterfaceEntry = System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry;

namespace WinRT.SluiceGenericHelpers
{
    /// <summary>
    /// Module initializer to hook the vtable lookup.
    /// </summary>
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// Initializes the global vtable lookup for WinRT type generic marshalling.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            // [ModuleInitializer] makes the runtime call this once, when the module is loaded and
            // before any other code in the module runs, so both callbacks are registered before
            // any of the module's objects are handed across.
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            // Registered separately from the interface lookup, but keyed on the same name strings,
            // so the two answer for the same set of types.
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        /// <summary>
        /// Looks up the COM interface entries for a given type.
        /// </summary>
        /// <param name="type">The type to look up.</param>
        /// <returns>The COM interface entries for the type, or <see langword="null"/>.</returns>
        private static ComInterfaceEntry[]? LookupVtableEntries(Type type)
        {
            // For a generic type, ToString gives the full name with the type arguments in square
            // brackets and no assembly names, e.g. List<UsageRow> gives
            // "System.Collections.Generic.List`1[Sluice.Pages.UsageRow]". The == comparisons below
            // are exact and case-sensitive, so renaming or moving one of these types makes it fall
            // through to null.
            string typeName = type.ToString();

            // Read-only lists of page and view-model rows, with the List and ReadOnlyCollection
            // form of each item type sharing this branch. They get six entries: the generic
            // read-only list and enumerable over both INotifyPropertyChanged and object, plus the
            // non-generic IList and IEnumerable. The same object can therefore be reached as a
            // typed vector, an object vector or a bindable vector.
            if (typeName == "System.Collections.Generic.List`1[Sluice.Pages.UsageRow]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.ActivityItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.RemotePcItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.ViewModels.FlyoutItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.RemotePcItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.FirewallAppItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.UsageRow]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.ActivityItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.FirewallAppItem]")
            {
                // Reading an Initialized field discards the value but forces that helper class's
                // static initialization to run before its vtable pointer is read below. The four
                // reads match the four generic entries; the two non-generic entries have no such
                // read.
                _ = IReadOnlyList_System_ComponentModel_INotifyPropertyChanged.Initialized;
                _ = IReadOnlyList_object.Initialized;
                _ = IEnumerable_System_ComponentModel_INotifyPropertyChanged.Initialized;
                _ = IEnumerable_object.Initialized;

                // The collection expression builds a new array on every call, so each caller gets
                // its own array.
                return
                [
                    new() { IID = IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<object>.IID, Vtable = IReadOnlyListMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<object>.IID, Vtable = IEnumerableMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IListMethods.IID, Vtable = IListMethods.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Controller, demo and live-traffic classes get a single IDisposable entry and nothing
            // else. LookupRuntimeClassName reports them as Windows.Foundation.IClosable, the
            // Windows Runtime counterpart of IDisposable.
            if (typeName == "Sluice.Core.Limits.LimitController" || typeName == "Sluice.Core.Firewall.FirewallController" || typeName == "Sluice.Core.Demo.DemoFirewall" || typeName == "Sluice.Core.Demo.DemoNetwork" || typeName == "Sluice.Core.Traffic.LiveTrafficSource")
            {
                return
                [
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Lists of alerts, app groups, connections, app references, devices and rules. They
            // have the same shape as the first branch but lack the INotifyPropertyChanged entries,
            // so their element type on the other side is plain object.
            if (typeName == "System.Collections.Generic.List`1[Sluice.Core.Remote.RemoteAlert]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Core.Remote.RemoteAlert]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.AlertItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.AlertItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Core.Limits.AppGroup]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Core.Limits.AppGroup]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.ConnectionItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.ConnectionItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Core.Rules.AppRef]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.DeviceItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.RuleItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Core.Rules.AppRef]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.DeviceItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.RuleItem]")
            {
                // Only the two object-typed generic helpers are read; the non-generic IListMethods
                // and IEnumerableMethods entries have no matching read.
                _ = IReadOnlyList_object.Initialized;
                _ = IEnumerable_object.Initialized;

                // These are the same four entries, in the same order, as the last four of the
                // first branch.
                return
                [
                    new() { IID = IReadOnlyListMethods<object>.IID, Vtable = IReadOnlyListMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<object>.IID, Vtable = IEnumerableMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IListMethods.IID, Vtable = IListMethods.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // ObservableCollection<FlyoutItem> gets the six entries of the first branch plus
            // INotifyCollectionChanged and INotifyPropertyChanged. This is the only type here
            // given the collection-change entry. LookupRuntimeClassName still groups it with the
            // first branch.
            if (typeName == "System.Collections.ObjectModel.ObservableCollection`1[Sluice.ViewModels.FlyoutItem]")
            {
                // These are the same four reads as the first branch; the two notification entries
                // are non-generic and have no read.
                _ = IReadOnlyList_System_ComponentModel_INotifyPropertyChanged.Initialized;
                _ = IReadOnlyList_object.Initialized;
                _ = IEnumerable_System_ComponentModel_INotifyPropertyChanged.Initialized;
                _ = IEnumerable_object.Initialized;

                return
                [
                    new() { IID = IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<object>.IID, Vtable = IReadOnlyListMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<object>.IID, Vtable = IEnumerableMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IListMethods.IID, Vtable = IListMethods.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr },
                    new() { IID = INotifyCollectionChangedMethods.IID, Vtable = INotifyCollectionChangedMethods.AbiToProjectionVftablePtr },
                    new() { IID = INotifyPropertyChangedMethods.IID, Vtable = INotifyPropertyChangedMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Two list types from System.Collections.Specialized, matched by their ToString names.
            // They get only the non-generic IList and IEnumerable entries, and are reported as
            // IBindableVector.
            if (typeName == "System.Collections.Specialized.SingleItemReadOnlyList" || typeName == "System.Collections.Specialized.ReadOnlyList")
            {
                return
                [
                    new() { IID = IListMethods.IID, Vtable = IListMethods.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Each ToAbiEnumeratorAdapter`1 instantiation gets IEnumerator entries for its element
            // types plus IDisposable, and is reported as an IIterator`1. This one yields
            // IEnumerable<char> elements and also offers them as non-generic IEnumerable elements.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]")
            {
                // IEnumerable_char is read even though no entry below is built from
                // IEnumerableMethods<char>. It is the element type of the first enumerator entry.
                _ = IEnumerable_char.Initialized;
                _ = IEnumerator_System_Collections_Generic_IEnumerable_char_.Initialized;
                _ = IEnumerator_System_Collections_IEnumerable.Initialized;

                // Three entries: two enumerator views and IDisposable.
                return
                [
                    new() { IID = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.IID, Vtable = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumeratorMethods<global::System.Collections.IEnumerable>.IID, Vtable = IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // The element type matches the IEnumerable<INotifyPropertyChanged> entry that the row
            // lists in the first branch and the observable collection get.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.ComponentModel.INotifyPropertyChanged]")
            {
                // A single read is enough here because the element type is a non-generic
                // interface.
                _ = IEnumerator_System_ComponentModel_INotifyPropertyChanged.Initialized;

                return
                [
                    new() { IID = IEnumeratorMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = IEnumeratorMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // This mirrors the IEnumerable<char> adapter branch with object in place of char, so
            // IEnumerable_object is read for the element interface.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]")
            {
                _ = IEnumerable_object.Initialized;
                _ = IEnumerator_System_Collections_Generic_IEnumerable_object_.Initialized;
                _ = IEnumerator_System_Collections_IEnumerable.Initialized;

                return
                [
                    new() { IID = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<object>>.IID, Vtable = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<object>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumeratorMethods<global::System.Collections.IEnumerable>.IID, Vtable = IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // The element type is the non-generic IEnumerable, which LookupRuntimeClassName names
            // as an iterator of IBindableIterable.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]")
            {
                _ = IEnumerator_System_Collections_IEnumerable.Initialized;

                return
                [
                    new() { IID = IEnumeratorMethods<global::System.Collections.IEnumerable>.IID, Vtable = IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // List<string> and ReadOnlyCollection<string> get identical entries, thirteen in all.
            // Besides IList<string> and IReadOnlyList<string>, they get read-only list and
            // enumerable entries over IEnumerable<char>, IEnumerable<object>, non-generic
            // IEnumerable and object, plus the two non-generic interfaces.
            if (typeName == "System.Collections.Generic.List`1[System.String]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]")
            {
                // Twelve reads: one for each of the eleven generic entries below, plus
                // IEnumerable_char for the element interface, which has no entry of its own.
                _ = IList_string.Initialized;
                _ = IReadOnlyList_string.Initialized;
                _ = IEnumerable_char.Initialized;
                _ = IReadOnlyList_System_Collections_Generic_IEnumerable_char_.Initialized;
                _ = IEnumerable_object.Initialized;
                _ = IReadOnlyList_System_Collections_Generic_IEnumerable_object_.Initialized;
                _ = IReadOnlyList_System_Collections_IEnumerable.Initialized;
                _ = IReadOnlyList_object.Initialized;
                _ = IEnumerable_string.Initialized;
                _ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
                _ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
                _ = IEnumerable_System_Collections_IEnumerable.Initialized;

                // IList<string> comes first here; the string[] branch lists the same thirteen
                // entries but puts the non-generic IList first.
                return
                [
                    new() { IID = IListMethods<string>.IID, Vtable = IListMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<string>.IID, Vtable = IReadOnlyListMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<char>>.IID, Vtable = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<char>>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<object>>.IID, Vtable = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<object>>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<global::System.Collections.IEnumerable>.IID, Vtable = IReadOnlyListMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<object>.IID, Vtable = IReadOnlyListMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<string>.IID, Vtable = IEnumerableMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<char>>.IID, Vtable = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<char>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<object>>.IID, Vtable = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<object>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<global::System.Collections.IEnumerable>.IID, Vtable = IEnumerableMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<object>.IID, Vtable = IEnumerableMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IListMethods.IID, Vtable = IListMethods.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // The string-to-RuleLimit dictionary and its ReadOnlyDictionary and
            // ConstantSplittableMap forms get only enumerable entries. This lookup gives them no
            // map interface, and they are reported as IIterable`1<Object>.
            if (typeName == "System.Collections.Generic.Dictionary`2[System.String,Sluice.Core.Rules.RuleLimit]" || typeName == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,Sluice.Core.Rules.RuleLimit]" || typeName == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,Sluice.Core.Rules.RuleLimit]")
            {
                // Only the object-typed enumerable entry has a generic helper to read; the other
                // entry is non-generic.
                _ = IEnumerable_object.Initialized;

                return
                [
                    new() { IID = IEnumerableMethods<object>.IID, Vtable = IEnumerableMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Enumerator adapter over strings. Its elements are offered as five enumerator types:
            // string, IEnumerable<char>, IEnumerable<object>, non-generic IEnumerable and object.
            // These are the enumerable views given to the List<string> branch, plus IDisposable.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]")
            {
                // Seven reads: the five enumerator helpers plus IEnumerable_char and
                // IEnumerable_object for the element interfaces.
                _ = IEnumerator_string.Initialized;
                _ = IEnumerable_char.Initialized;
                _ = IEnumerator_System_Collections_Generic_IEnumerable_char_.Initialized;
                _ = IEnumerable_object.Initialized;
                _ = IEnumerator_System_Collections_Generic_IEnumerable_object_.Initialized;
                _ = IEnumerator_System_Collections_IEnumerable.Initialized;
                _ = IEnumerator_object.Initialized;

                // The string enumerator comes first; LookupRuntimeClassName reports this adapter
                // as IIterator`1<String>.
                return
                [
                    new() { IID = IEnumeratorMethods<string>.IID, Vtable = IEnumeratorMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.IID, Vtable = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<char>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<object>>.IID, Vtable = IEnumeratorMethods<global::System.Collections.Generic.IEnumerable<object>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumeratorMethods<global::System.Collections.IEnumerable>.IID, Vtable = IEnumeratorMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumeratorMethods<object>.IID, Vtable = IEnumeratorMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // string[] gets the same thirteen entries as List<string>, with the non-generic IList
            // first. LookupRuntimeClassName reports it as IBindableVector rather than
            // IVector`1<String>.
            if (typeName == "System.String[]")
            {
                // These are the same twelve reads as the List<string> branch, in the same order.
                _ = IList_string.Initialized;
                _ = IReadOnlyList_string.Initialized;
                _ = IEnumerable_char.Initialized;
                _ = IReadOnlyList_System_Collections_Generic_IEnumerable_char_.Initialized;
                _ = IEnumerable_object.Initialized;
                _ = IReadOnlyList_System_Collections_Generic_IEnumerable_object_.Initialized;
                _ = IReadOnlyList_System_Collections_IEnumerable.Initialized;
                _ = IReadOnlyList_object.Initialized;
                _ = IEnumerable_string.Initialized;
                _ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
                _ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
                _ = IEnumerable_System_Collections_IEnumerable.Initialized;

                return
                [
                    new() { IID = IListMethods.IID, Vtable = IListMethods.AbiToProjectionVftablePtr },
                    new() { IID = IListMethods<string>.IID, Vtable = IListMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<string>.IID, Vtable = IReadOnlyListMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<char>>.IID, Vtable = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<char>>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<object>>.IID, Vtable = IReadOnlyListMethods<global::System.Collections.Generic.IEnumerable<object>>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<global::System.Collections.IEnumerable>.IID, Vtable = IReadOnlyListMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IReadOnlyListMethods<object>.IID, Vtable = IReadOnlyListMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<string>.IID, Vtable = IEnumerableMethods<string>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<char>>.IID, Vtable = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<char>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<object>>.IID, Vtable = IEnumerableMethods<global::System.Collections.Generic.IEnumerable<object>>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<global::System.Collections.IEnumerable>.IID, Vtable = IEnumerableMethods<global::System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods<object>.IID, Vtable = IEnumerableMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IEnumerableMethods.IID, Vtable = IEnumerableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Adapter over plain object elements, matching the IEnumerable<object> entries given
            // to the lists above.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]")
            {
                _ = IEnumerator_object.Initialized;

                return
                [
                    new() { IID = IEnumeratorMethods<object>.IID, Vtable = IEnumeratorMethods<object>.AbiToProjectionVftablePtr },
                    new() { IID = IDisposableMethods.IID, Vtable = IDisposableMethods.AbiToProjectionVftablePtr }
                ];
            }

            // Any other type gets null, including other instantiations of these same generic types
            // such as List<int>.
            return null;
        }

        /// <summary>
        /// Looks up the runtime class name for a given type.
        /// </summary>
        /// <param name="type">The type to look up.</param>
        /// <returns>The runtime class name for the type, or <see langword="null"/>.</returns>
        private static string? LookupRuntimeClassName(Type type)
        {
            // The key is the same ToString name as in LookupVtableEntries. Each returned name is
            // the Windows Runtime form of one interface whose entry that method supplies for the
            // type. For example, List<UsageRow> gets an IReadOnlyList<INotifyPropertyChanged>
            // entry there and IVectorView`1<Microsoft.UI.Xaml.Data.INotifyPropertyChanged> here.
            string typeName = type.ToString();

            // This set also includes ObservableCollection<FlyoutItem>, which has its own branch in
            // LookupVtableEntries. Its reported name uses INotifyPropertyChanged as the element
            // type, not object.
            if (typeName == "System.Collections.Generic.List`1[Sluice.Pages.UsageRow]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.ActivityItem]" || typeName == "System.Collections.ObjectModel.ObservableCollection`1[Sluice.ViewModels.FlyoutItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.RemotePcItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.ViewModels.FlyoutItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.RemotePcItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.FirewallAppItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.UsageRow]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.ActivityItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.FirewallAppItem]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Microsoft.UI.Xaml.Data.INotifyPropertyChanged>";
            }

            // IClosable is the Windows Runtime name for IDisposable, the sole entry these types
            // get.
            if (typeName == "Sluice.Core.Limits.LimitController" || typeName == "Sluice.Core.Firewall.FirewallController" || typeName == "Sluice.Core.Demo.DemoFirewall" || typeName == "Sluice.Core.Demo.DemoNetwork" || typeName == "Sluice.Core.Traffic.LiveTrafficSource")
            {
                return "Windows.Foundation.IClosable";
            }

            // The element type is Object, matching the IReadOnlyList<object> entry these lists
            // get.
            if (typeName == "System.Collections.Generic.List`1[Sluice.Core.Remote.RemoteAlert]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Core.Remote.RemoteAlert]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.AlertItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.AlertItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Core.Limits.AppGroup]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Core.Limits.AppGroup]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.ConnectionItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.ConnectionItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Core.Rules.AppRef]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.DeviceItem]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.RuleItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Core.Rules.AppRef]" || typeName == "System.Collections.Generic.List`1[Sluice.Pages.DeviceItem]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[Sluice.Pages.RuleItem]")
            {
                return "Windows.Foundation.Collections.IVectorView`1<Object>";
            }

            // string[] joins the two Specialized lists here even though its interface branch also
            // has typed string entries. The name reported is only the non-generic bindable vector.
            if (typeName == "System.Collections.Specialized.SingleItemReadOnlyList" || typeName == "System.Collections.Specialized.ReadOnlyList" || typeName == "System.String[]")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }

            // In the Windows Runtime name, IEnumerable<T> appears as IIterable`1 and System.Char
            // as Char16.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Char16>>";
            }

            // INotifyPropertyChanged is named by its Microsoft.UI.Xaml.Data form, as in the first
            // vector branch.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.ComponentModel.INotifyPropertyChanged]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Data.INotifyPropertyChanged>";
            }

            // This is the object counterpart of the Char iterator name above.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Object>>";
            }

            // Non-generic IEnumerable appears as IBindableIterable from Microsoft.UI.Xaml.Interop.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Interop.IBindableIterable>";
            }

            // This is the only branch that reports a writable IVector`1. The other lists report
            // IVectorView`1 or IBindableVector.
            if (typeName == "System.Collections.Generic.List`1[System.String]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]")
            {
                return "Windows.Foundation.Collections.IVector`1<String>";
            }

            // The dictionary forms report only IIterable`1<Object>, matching the enumerable-only
            // entries they get.
            if (typeName == "System.Collections.Generic.Dictionary`2[System.String,Sluice.Core.Rules.RuleLimit]" || typeName == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,Sluice.Core.Rules.RuleLimit]" || typeName == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,Sluice.Core.Rules.RuleLimit]")
            {
                return "Windows.Foundation.Collections.IIterable`1<Object>";
            }

            // String elements report IIterator`1<String>, matching the IEnumerator<string> entry
            // listed first for this adapter.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]")
            {
                return "Windows.Foundation.Collections.IIterator`1<String>";
            }

            // Object elements report IIterator`1<Object>.
            if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]")
            {
                return "Windows.Foundation.Collections.IIterator`1<Object>";
            }

            // Null for every other type, matching the fall-through in LookupVtableEntries.
            return null;
        }
    }
}
