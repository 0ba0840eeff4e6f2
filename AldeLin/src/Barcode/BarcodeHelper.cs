/*
 * Splits a scanned barcode into per-field values with a regular expression, and starts the barcode
 * scanner from saved settings. Split runs one field's pattern over the barcode. For every page
 * field of that field's category, it takes the first non-empty capture group from the field's
 * index list. InitializeScanner loads settings and then takes one of three paths: it picks and
 * saves a platform default when no mode is set, it warns and starts only NFC when character mode
 * lacks its prefix or postfix, or it starts the configured reader and then NFC. Errors from
 * starting readers are shown to the user through ErrorHelper instead of being thrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AldeLin.Barcode.Exceptions;
using AldeLin.Model.Configuration;
using AldeLin.Resources.Strings;
using AldeLin.Settings;
using AldeLin.Utils;

namespace AldeLin.Barcode
{
  internal static class BarcodeHelper
  {
    public static IDictionary<Field, string> Split(Page page, Field field, string barcode)
    {
      var res = new Dictionary<Field, string>();

      // A new Regex is built on every call from the pattern of the passed field, and that one
      // pattern is used for every sibling field below.
      var regex = new Regex(field.RegEx);

      var match = regex.Match(barcode);

      // The category comes from the passed field, so one scan can fill several fields, including
      // the passed field itself if it qualifies.
      var fields = page.Fields.Where(f => IsFieldBelongToRegexCategory(field.Category, f)).ToList();
      foreach (var f in fields)
      {
        // Each index is parsed separately. A non-numeric entry makes int.Parse throw, and the
        // empty catch below then moves on to the next entry.
        var regExResultIndexes = StringHelper.Split(f.RegExResultIndexes, ",", true);
        if (regExResultIndexes.Length == 0)
          continue;
        foreach (var regExResultIndex in regExResultIndexes)
        {
          if (string.IsNullOrEmpty(regExResultIndex))
            continue;
          try
          {
            int i = int.Parse(regExResultIndex);
            // An index whose group captured nothing falls through to the next one, so the list
            // acts as ordered fallbacks. For example, with "3,1", if group 3 is empty and group 1
            // is "ABC", the field gets "ABC".
            if (string.IsNullOrEmpty(match.Groups[i].Value))
              continue;
            res[f] = match.Groups[i].Value;
            break;
          }
          catch (Exception) // do nothing, try to parse next
          { 
          }
        }
      }

      // An empty result is reported as an exception rather than returned, for example when the
      // pattern did not match the barcode at all or no listed group captured text.
      if (res.Count == 0)
        throw new RegExBarcodeException();

      return res;
    }

    /// <summary>
    /// On a server schema of 4.7 or newer, a field takes part when its result index list is
    /// non-empty; on older schemas, when its own RegEx is non-empty. In both cases its Category
    /// must also equal the given category.
    /// </summary>
    public static bool IsFieldBelongToRegexCategory(string category, Field field)
    {
      var serverManagerInstance = SessionManager.Instance.DatabaseManager;

      // This query runs once per call, so Split's filter asks the database manager once for each
      // page field.
      bool isNewRegex = serverManagerInstance.IsServerSchemaVersionMin(4, 7);
      bool hasRegex = isNewRegex ? !string.IsNullOrEmpty(field.RegExResultIndexes) : !string.IsNullOrEmpty(field.RegEx);

      return hasRegex && field.Category == category;
    }

    public static void InitializeScanner()
    {
      BarcodeSettingsManager.Instance.LoadSettings();
      var settings = BarcodeSettingsManager.Instance.Settings;

      var isNotInitializedBarcodeMode = settings.BarcodeScannerMode == BarcodeScannerMode.NotSet;
      if (isNotInitializedBarcodeMode)
      {
        InitializeDefaultBarcodeScanner();
        return;
      }

      var isCharacterModeEnabled = settings.BarcodeScannerMode == BarcodeScannerMode.CharacterMode;
      // On Android, character mode needs both a prefix and a postfix. On other platforms only a
      // postfix is needed, so a postfix count of 1 with a prefix count of 0 counts as configured
      // there.
      var isCharacterModeNotConfigured = (MNPlatform.Inst.PlatformType == MNPlatformType.Android && (settings.BarcodePrefix.Count == 0 || settings.BarcodePostfix.Count == 0)) ||
                                         (MNPlatform.Inst.PlatformType != MNPlatformType.Android && settings.BarcodePostfix.Count == 0);
      if (isCharacterModeEnabled && isCharacterModeNotConfigured)
      {
        MNPlatform.Inst.MessageBoxHelper.ShowWarning(Strings.BARCODE_CHARACTER_MODE_NOT_CONFIGURED);
        // NFC is still started even though the main reader is skipped.
        InitializeNFCScanner(settings.IsNfcEnabled);
        return;
      }

      InitializeReaders(settings);
    }

    /// <summary>
    /// NFC is attempted after both success and failure. On failure, the NFC start is passed as a
    /// callback to the error display instead of being run directly.
    /// </summary>
    public static void InitializeReaders(MNBarcodeSettings settings)
    {
      try
      {
        BarcodeManager.Initialize(settings.BarcodeScannerMode);
      }
      catch (Exception ex)
      {
        ErrorHelper.ShowError(ex, () => InitializeNFCScanner(settings.IsNfcEnabled));
        return;
      }

      InitializeNFCScanner(settings.IsNfcEnabled);
    }

    /// <summary>
    /// When NFC is disabled, nothing happens. A failure to start NFC is shown to the user and not
    /// rethrown.
    /// </summary>
    public static void InitializeNFCScanner(bool enabled)
    {
      if (!enabled)
        return;

      try
      {
        BarcodeManager.InitializeNfc();
      }
      catch (Exception ex)
      {
        ErrorHelper.ShowError(ex);
      }
    }

    /// <summary>
    /// For a DeviceSpecific platform default, an unsupported device saves Off, so the next
    /// InitializeScanner sees Off instead of NotSet. Any other error still saves DeviceSpecific and
    /// shows the error. For any other default, that mode is saved whether or not it started. The
    /// finally blocks make sure the settings are saved on every outcome.
    /// </summary>
    private static void InitializeDefaultBarcodeScanner()
    {
      if (MNPlatform.Inst.PlatformBehavior.DefaultBarcodeScannerMode == BarcodeScannerMode.DeviceSpecific)
      {
        try
        {
          BarcodeManager.Initialize(BarcodeScannerMode.DeviceSpecific);
          BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode = BarcodeScannerMode.DeviceSpecific;
        }
        catch (BarcodeScannerNotSupportedException)
        {
          BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode = BarcodeScannerMode.Off;
        }
        catch (Exception ex)
        {
          BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode = BarcodeScannerMode.DeviceSpecific;
          ErrorHelper.ShowError(ex);
        }
        finally
        {
          BarcodeSettingsManager.Instance.SaveSettings();
        }
      }
      else
      {
        try
        {
          BarcodeManager.Initialize(MNPlatform.Inst.PlatformBehavior.DefaultBarcodeScannerMode);
        }
        catch (Exception ex)
        {
          ErrorHelper.ShowError(ex);
        }
        finally
        {
          BarcodeSettingsManager.Instance.Settings.BarcodeScannerMode = MNPlatform.Inst.PlatformBehavior.DefaultBarcodeScannerMode;
          BarcodeSettingsManager.Instance.SaveSettings();
        }
      }
    }

    /// <summary>
    /// The guard makes repeated calls harmless, since deinitialization only runs while a reader or
    /// an NFC reader exists.
    /// </summary>
    public static void DeinitializeBarcodeManager()
    {
      if (BarcodeManager.IsInitialized)
        BarcodeManager.Deinitialize();
    }
  }
}
