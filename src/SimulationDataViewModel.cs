/*
 * Holds a property tree built from a simulation data object and moves that data to and from JSON
 * or binary files, with a saved list of up to five recently used paths. Every load goes through
 * LoadFromFileAsync, which picks the format from the file extension. Binary reads reach
 * UpdateSource, on the UI dispatcher when one is registered, and that either builds the tree or
 * updates the existing one. Saves chosen in the file picker pick their format the same way. Two
 * change hooks copy the read-only flag onto whichever tree is current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElviLor.Enc.Presentation;
using ElviLor.Enc.Net.UI.Models;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace ElviLor.Enc.Net
{
    [Navigatable(nameof(SimulationDataView), CacheMode = ViewCacheMode.Required)]
    public partial class SimulationDataViewModel : ObservableObject, IDisposable
    {
        private readonly IFilePickerService filePicker;
        private const string RecentFilesKey = "SimulationData.RecentFiles";
        private const int MaxRecentFiles = 5;

        [ObservableProperty]
        private bool _isReadOnly;

        [ObservableProperty]
        private IPropertyTree _tree;

        private readonly IConfiguration configuration;
        private Type Type => Tree?.Type;
        
        /// <summary>
        /// Field initializers run before either constructor body, so the store is already resolved
        /// when LoadRecentFiles runs; later calls still go through ?. and skip persistence if it is
        /// null.
        /// </summary>
        private readonly IUiSettingStore settingStore = ContainerProvider.Resolve<IUiSettingStore>()!;
        
        public System.Collections.ObjectModel.ObservableCollection<string> RecentFiles { get; } = new();

        public SimulationDataViewModel(IConfiguration config, IFilePickerService filePicker)
        {
            this.configuration = config;
            this.filePicker = filePicker;
            LoadRecentFiles();
        }

        public SimulationDataViewModel()
        {
            // The parameterless constructor resolves both dependencies from the container and
            // throws InvalidOperationException at once if either is missing.
            this.configuration = ContainerProvider.Resolve<IConfiguration>() ?? throw new InvalidOperationException("IConfiguration is not registered.");
            this.filePicker = ContainerProvider.Resolve<IFilePickerService>() ?? throw new InvalidOperationException("IFilePickerService is not registered.");
            LoadRecentFiles();
        }
        
        /// <summary>
        /// 从持久化存储加载最近使用的文件列表
        /// </summary>
        private void LoadRecentFiles()
        {
            var savedFiles = settingStore?.GetValue<List<string>>(RecentFilesKey);
            if (savedFiles != null)
            {
                // Saved paths whose files no longer exist are skipped, and at most five are kept;
                // the stored list is only rewritten on the next TouchRecentFile.
                foreach (var file in savedFiles.Where(File.Exists).Take(MaxRecentFiles))
                {
                    RecentFiles.Add(file);
                }
            }
        }

        #region Recent Files

        /// <summary>
        /// Moves the path to the front, removing any earlier copy first so no path is listed twice.
        /// Example: [a,b,c,d,e] touched with f becomes [f,a,b,c,d,e], and the loop drops e;
        /// touching c gives [c,a,b,d,e] with nothing trimmed. Matching uses ordinary string
        /// equality, so paths that differ only in case count as different entries.
        /// </summary>
        private void TouchRecentFile(string path)
        {
            // 更新最近文件列表
            RecentFiles.Remove(path);
            RecentFiles.Insert(0, path);
            while (RecentFiles.Count > MaxRecentFiles)
            {
                RecentFiles.RemoveAt(RecentFiles.Count - 1);
            }
            
            // 持久化存储最近文件列表
            settingStore?.SetValue(RecentFilesKey, RecentFiles.ToList());
        }
        #endregion


        public async Task<string> CreateJsonData(JsonSerializerOptions options = null)
        {
            // A null result from Save becomes an empty string; Tree must already exist here.
            return await Tree.Save(options) ?? "";
        }

        public void LoadJsonData(string jsonString, JsonSerializerOptions options = null)
        {
            // Unlike UpdateSource, this never creates a tree, so a tree must already be loaded.
            Tree.Load(jsonString, options);
        }

        [ObservableProperty] 
        ISerializer _binarySerializer = new BinarySerializer(verify: true);

        public Task<bool> SaveBinary(string path) => SaveBinaryCoreAsync(path);

        private async Task<bool> SaveBinaryCoreAsync(string path)
        {
            // Returns false without creating or touching the file when there is no source object
            // or encoding fails.
            if (Tree?.Source is not object source || !((IEncoder)BinarySerializer).Encode(source, out var buffer))
                return false;
            using (buffer)
            {
                // FileMode.Create truncates an existing file; the stream is closed before the
                // buffer is disposed at the end of the outer using.
                await using var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true);
                await fileStream.WriteAsync(buffer.WrittenMemory).ConfigureAwait(false);
                await fileStream.FlushAsync().ConfigureAwait(false);
            }
            return true;
        }

        public async Task LoadBinary(string path)
        {
            // The target type comes from the current tree, so it is null before any tree exists;
            // the as cast yields null if the serializer is not a BinarySerializer.
            await using BinaryPlayerSchema player = new BinaryPlayerSchema(path, this.Type, this.BinarySerializer as BinarySerializer);
            var source = await player.ReadAsync().ConfigureAwait(false);
            // 获取UI线程调度器
            var dispatcherService = ContainerProvider.Resolve<IDispatcherService>();
            // After ConfigureAwait(false) the method may be on a background thread, so the
            // observable Tree is updated through the dispatcher when one exists.
            if (dispatcherService != null)
            {
                // 确保在UI线程上更新数据模型
                dispatcherService.Invoke(() => UpdateSource(source));
            }
            else
            {
                // 降级：如果没有调度器服务则直接调用
                this.UpdateSource(source);
            }
        }

        public void UpdateSource(object source)
        {
            if (source == null)
            {
                return;
            }
            // The first source builds a new tree; later sources update the same tree in place, so
            // bindings keep the same object.
            if (Tree == null)
            {
                Tree = PropertyNodeBuilder.CreateNode(source);
            }
            else
            {
                Tree.Update(source);
            }
        }

        partial void OnIsReadOnlyChanged(bool value)
        {
            if (Tree != null) Tree.IsReadOnly = value;
        }

        /// <summary>
        /// A newly assigned tree takes the current flag; with OnIsReadOnlyChanged this keeps both
        /// in sync whichever changes first.
        /// </summary>
        partial void OnTreeChanged(IPropertyTree value)
        {
            if (value != null) value.IsReadOnly = IsReadOnly;
        }

        private static readonly FilePickerOption DataFileOption = new FilePickerOption
        {
            Filter = "Data File|*.bin|Json File|*.json"
        };

        public async Task LoadFromFileAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return;

            // The extension is lowercased so ".JSON" also matches; any other extension does
            // nothing and is not added to the recent list.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".json":
                {
                    var jsonData = await File.ReadAllTextAsync(path);
                    LoadJsonData(jsonData);
                    TouchRecentFile(path);
                    break;
                }
                case ".bin":
                    await LoadBinary(path);
                    TouchRecentFile(path);
                    break;
            }
        }

        [RelayCommand]
        private async Task LoadDroppedFiles(string[] files)
        {
            if (files != null && files.Length > 0)
            {
                // Only the first dropped file is loaded.
                await LoadFromFileAsync(files[0]);
            }
        }

        [RelayCommand]
        private async Task OpenRecentFile(string path)
        {
            if (path == null) return;
            await LoadFromFileAsync(path);
        }

        [RelayCommand]
        private async Task DoSaveSimulationData()
        {
            var fileName = filePicker.SaveFile(DataFileOption);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                var extension = Path.GetExtension(fileName).ToLowerInvariant();
                switch (extension)
                {
                    case ".json":
                    {
                        var data = await this.CreateJsonData();
                        TouchRecentFile(fileName);
                        await File.WriteAllTextAsync(fileName, data).ConfigureAwait(false);
                        break;
                    }
                    case ".bin":
                        // A binary file is recorded as recent only when encoding and writing
                        // succeed.
                        if (await this.SaveBinary(fileName))
                            TouchRecentFile(fileName);
                        break;
                }
            }
        }

        [RelayCommand]
        private async Task DoLoadSimulationData()
        {
            var fileName = filePicker.OpenFile(DataFileOption);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                await LoadFromFileAsync(fileName);
            }
        }

        public void Dispose()
        {
            // Disposes the current tree, if any.
            Tree?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
