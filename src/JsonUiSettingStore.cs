/*
 * Declares a popup layout of width, height, left and top values, and a JSON-backed UI setting
 * store whose parameterless constructor uses ui-settings.json in a subfolder of the user's local
 * application data folder.
 */
using System.IO;

using ElviLor.Enc.Presentation;

namespace ElviLor.Enc.Net;

public sealed class PopupLayoutSetting {
    public double Width { get; set; }

    public double Height { get; set; }

    public double Left { get; set; }

    public double Top { get; set; }
}

public sealed class JsonUiSettingStore : JsonSettingStore, IUiSettingStore {
    public JsonUiSettingStore() : base(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElviLorTools",
            "ui-settings.json")) { }

    public JsonUiSettingStore(string filePath) : base(filePath) { }
}
