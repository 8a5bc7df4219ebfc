/*
 * Drag events over the drop zone set or clear the view model's highlight flag, and a drop there
 * queues the dropped paths. Each new data context marks the last result seen and copies its split
 * columns into the progress grid, repeating the copy whenever that property changes.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;

namespace PhotoCleaner.Avalonia.Views
{
    public partial class ImportView : UserControl
    {
        public ImportView()
        {
            InitializeComponent();

            // Attached after InitializeComponent, which sets ImportDropZone from the markup.
            ImportDropZone.AddHandler(DragDrop.DragEnterEvent, DropZone_DragEnter);
            ImportDropZone.AddHandler(DragDrop.DragLeaveEvent, DropZone_DragLeave);
            ImportDropZone.AddHandler(DragDrop.DropEvent, DropZone_Drop);
            LibraryList.ItemTemplate = new FuncDataTemplate<LibraryPickerItemViewModel>((_, _) => BuildLibraryOption());
            
            DataContextChanged += (_, __) =>
            {
                Unobserve();
                if (DataContext is ImportViewModel vm)
                {
                    vm.MarkResultSeen();
                    // Copied now, since the model may already hold columns before it raises any
                    // change.
                    SplitBarGrid.ColumnDefinitions = vm.SplitColumns;
                    
                    Observe(vm);
                }
            };

            AttachedToVisualTree += (_, __) =>
            {
                if (DataContext is ImportViewModel vm)
                {
                    SplitBarGrid.ColumnDefinitions = vm.SplitColumns;
                    Observe(vm);
                }
            };
            DetachedFromVisualTree += (_, __) => Unobserve();
        }

        private ImportViewModel? _observedVm;

        private void Observe(ImportViewModel vm)
        {
            Unobserve();
            _observedVm = vm;
            vm.PropertyChanged += Vm_PropertyChanged;
        }

        private void Unobserve()
        {
            if (_observedVm != null)
            {
                _observedVm.PropertyChanged -= Vm_PropertyChanged;
                _observedVm = null;
            }
        }

        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is ImportViewModel vm && e.PropertyName == nameof(vm.SplitColumns))
            {
                SplitBarGrid.ColumnDefinitions = vm.SplitColumns;
            }
        }

        private void DropZone_DragEnter(object? sender, DragEventArgs e)
        {
            // Only drags carrying files turn the highlight on.
            if (DataContext is ImportViewModel vm && e.Data.Contains(DataFormats.Files))
            {
                vm.IsDropZoneHot = true;
            }
        }

        private void DropZone_DragLeave(object? sender, DragEventArgs e)
        {
            if (DataContext is ImportViewModel vm)
            {
                // Cleared whatever was dragged, so a non-file drag leaves it off too.
                vm.IsDropZoneHot = false;
            }
        }

        private void DropZone_Drop(object? sender, DragEventArgs e)
        {
            if (DataContext is ImportViewModel vm)
            {
                // Dropping ends the drag, so the highlight clears here just as it does on leave.
                vm.IsDropZoneHot = false;
                vm.IsDragging = false;
                vm.AddPaths(ImportFileClassifier.DroppedPaths(e.Data));
                // Handled, so the window's own drop handler does not queue the same paths again.
                e.Handled = true;
            }
        }
    }
}
