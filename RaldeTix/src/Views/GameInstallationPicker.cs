/*
 * Wraps installation-scoped operations in dialogs. RunAsync runs an action and shows any
 * exception's message. PickAsync reads the installation inventory on a worker thread and, when two
 * or more installations exist, asks the user to pick one or all of them.
 * GameInstallationScope.Select builds the result. ConfirmShared copies a selection and sets
 * shared-cleanup confirmation only for all-installation selections, and Describe renders its roots
 * as text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RaldeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RaldeTix.Views;
internal static class GameInstallationPicker
{
    internal static async Task RunAsync(XamlRoot root, Func<Task> action)
    {
        try { await action(); }
        catch (Exception error)
        {
            Services.Log.Error("所选安装目录操作未完成", error);
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = "操作未完成",
                Content = error.Message,
                CloseButtonText = "知道了"
            };
            await dialog.ShowWithBackendRecoveryAsync();
        }
    }

    internal static async Task<GameInstallationSelection?> PickAsync(
        XamlRoot root,
        string operation,
        bool sharedOnly = false)
    {
        try
        {
            var inventory = await Task.Run(GameInstallationScope.ReadInventory);
            // With zero or one installation no dialog is shown; everything found is selected with
            // no specific root.
            if (inventory.Length < 2)
                return GameInstallationScope.Select(inventory, null, all: true);

            var choices = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PlaceholderText = "请选择操作目录",
                MaxDropDownHeight = 320
            };
            foreach (var path in inventory)
            {
                // When sharedOnly is set, every single-directory entry is disabled, so only the
                // trailing all-directories entry can be chosen.
                choices.Items.Add(new ComboBoxItem
                {
                    Tag = path,
                    IsEnabled = !sharedOnly,
                    Content = new TextBlock
                    {
                        Text = path,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 460
                    }
                });
            }
            // The empty Tag marks the all-directories entry, which the selected.Length == 0 check
            // below turns into all: true. For example, three paths give four entries.
            choices.Items.Add(new ComboBoxItem { Tag = "", Content = $"全部 {inventory.Length} 个三角洲目录" });
            var body = new StackPanel { Spacing = 12, MinWidth = 320, MaxWidth = 500 };
            body.Children.Add(new TextBlock
            {
                Text = sharedOnly
                    ? "此操作针对系统共享组件，无法按单个安装隔离。选择全部目录后，还需确认共享影响范围。"
                    : "选择本次操作的三角洲安装目录，也可以一起操作全部目录。此选择不会更改默认游戏目录。",
                TextWrapping = TextWrapping.Wrap
            });
            body.Children.Add(choices);
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = operation + " · 选择目录",
                Content = body,
                PrimaryButtonText = "继续",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                IsPrimaryButtonEnabled = false
            };
            // Continue stays disabled until an item is selected, and Close is the default button.
            choices.SelectionChanged += (_, _) =>
                dialog.IsPrimaryButtonEnabled = choices.SelectedItem is ComboBoxItem;
            // Cancelling, closing the dialog, or an item without a string tag all yield null.
            if (await dialog.ShowWithBackendRecoveryAsync() != ContentDialogResult.Primary ||
                choices.SelectedItem is not ComboBoxItem item ||
                item.Tag is not string selected)
                return null;

            var selection = GameInstallationScope.Select(
                inventory,
                selected,
                all: selected.Length == 0);
            // The scope is entered and then disposed when this method returns, before the caller
            // receives the selection.
            using var scope = GameInstallationScope.Enter(selection);
            return selection;
        }
        catch (Exception error)
        {
            // Failures from reading the inventory, selecting or entering the scope are shown to
            // the user and reported as null instead of being rethrown.
            var failure = new ContentDialog
            {
                XamlRoot = root,
                Title = "目录选择未完成",
                Content = error.Message,
                CloseButtonText = "知道了"
            };
            await failure.ShowWithBackendRecoveryAsync();
            return null;
        }
    }

    /// <summary>
    /// Roots is copied into a new array, and SharedCleanupConfirmed becomes true only when the
    /// selection covers all installations.
    /// </summary>
    internal static GameInstallationSelection ConfirmShared(GameInstallationSelection selection) =>
        new()
        {
            InventoryId = selection.InventoryId,
            Roots = selection.Roots.ToArray(),
            AllInstallations = selection.AllInstallations,
            SharedCleanupConfirmed = selection.AllInstallations
        };

    /// <summary>
    /// An empty Roots prints a not-found line, and the text always ends with two newlines.
    /// </summary>
    internal static string Describe(GameInstallationSelection selection) =>
        (selection.AllInstallations ? "本次操作全部已识别安装：" : "本次仅操作：") +
        "\n" + (selection.Roots.Length == 0 ? "未找到安装目录" : string.Join("\n", selection.Roots)) +
        "\n\n";
}
