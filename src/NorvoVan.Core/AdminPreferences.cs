/*
 * Defines the three automation modes an administrator preference can take.
 */
namespace NorvoVan.Core;

public enum AdminAutomationMode { PrepareOnly, AskMe, AutomaticAdmin }
