using UnityEngine;

namespace ForgeUI;

internal sealed partial class Picker
{
    /// <summary>
    /// Builds the details panel from the source: the settings' details while the settings are open, else the
    /// details and panel of the card in focus (or of the slot's own card), drawn on the window's details box with
    /// the panel's press areas placed over it. A new details box gets a new skin.
    /// </summary>
    private void Info()
    {
        if (_disposed || _window == null || _window.WasCollected) return;
        var box = _window.InfoBox;
        if (box == null || box.WasCollected) return;
        if (_detail == null || _detailBox != box.Pointer)
        {
            _detail?.Destroy();
            _detail = PickerDetailSkin.On(box);
            _detailBox = box.Pointer;
            _detailSpace = box.transform;
        }
        if (_detail == null) return;

        if (_settings)
        {
            _info = Source.SettingsInfo ?? new PickerInfo();
            _panel = null;
        }
        else
        {
            int entry = _controls == null ? _focus : -1;
            _info = Source.Info(_slot, _tab, entry) ?? new PickerInfo();
            _panel = Source.Panel(_slot, entry);
        }

        if (_panel != null) _detail.Draw(_info, _warning, _panel, _view, _hits);
        else
        {
            _hits.Clear();
            _detail.Draw(_info, _warning);
        }
        PlaceHits(_detailSpace);
    }
}
