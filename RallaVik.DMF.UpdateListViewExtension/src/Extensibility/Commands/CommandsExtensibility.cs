/*
 * Declares the command contracts that a host tree view uses to run and place an extension's
 * command. IDMFCommand adds a name, text, permissions, a disabled flag and gestures to a WPF
 * ICommand, and IDMFTreeCommand adds the tree modes and item types where the command applies.
 * IExternalTreeCommandDefinition describes the handlers, insertion point, icon and child
 * definitions. IExternalTreeCommand joins the two, so one object can be both the command and its
 * definition; RightClickCommand does this by returning itself from Command.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RallaVik.DMF.Extensibility.Commands
{
    [ComImport]
    [TypeIdentifier]
    [Guid("355866B3-CD72-4CD0-90A0-8EAC73573D22")]
    public interface IDMFCommand : ICommand
    {
        string Name { get; }
        string Text { get; set; }
        BasePermissions RequiredPermissions { get; }
        bool ExplicitlyDisabled { get; }
        InputGestureCollection InputGestures { get; }
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("A5BD3B45-2199-4331-A707-7952A8FBD8B5")]
    public interface IDMFTreeCommand : IDMFCommand
    {
        /// <summary>
        /// Flag values, so several modes combine with |, as in SharePoint | Favourites | Recents.
        /// </summary>
        TreeModes AvailableInModes { get; }
        TreeItemTypes SupportedItemTypes { get; }
    }

    /// <summary>
    /// A tree command that an extension adds, and that is its own definition.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("6C0B8F2E-4A1D-4E0B-9C57-2F3A8D5E71B4")]
    public interface IExternalTreeCommand : IDMFTreeCommand, IExternalTreeCommandDefinition
    {
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("DE853B0A-DD0B-448C-B699-F94BC10D6996")]
    public interface IExternalTreeCommandDefinition
    {
        IExternalTreeCommand Command { get; }

        /// <summary>
        /// Handlers the host can bind for the command; RightClickCommand hands back its static
        /// Command_Executed and Command_CanExecute.
        /// </summary>
        ExecutedRoutedEventHandler CommandExecuted { get; }

        CanExecuteRoutedEventHandler CommandCanExecute { get; }

        string InsertBefore { get; }

        string InsertAt { get; }

        InsertPosition InsertPosition { get; }

        Image Icon { get; }

        /// <summary>
        /// A command with no submenu returns an empty sequence, as RightClickCommand does.
        /// </summary>
        IEnumerable<IExternalTreeCommandDefinition> Children { get; }

        string InsertParent { get; }
    }
}
