/*
 * Typed, user-scoped configuration values, all read and written through one shared instance,
 * Default. Each property is a thin wrapper over the string-keyed indexer inherited from
 * ApplicationSettingsBase: the getter casts the stored object to the property's type, and the
 * setter stores the new value under the same key. Until a user sets a value, it comes from the
 * DefaultSettingValueAttribute string, which the settings infrastructure converts to the property
 * type. The values cover a folder path, several identifier and key strings, database connection
 * fields, two flags, and a second set of login fields with a numeric id.
 */
namespace zensatia.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// ApplicationSettingsBase.Synchronized wraps the new instance so that reads and writes
        /// from different threads reach the base class one at a time. The result is cast back to
        /// Settings because Synchronized returns the base type.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Every caller gets this same object, so a value set through Default anywhere is seen by
        /// every other reader in the process.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// The default is the string "C:/" with a forward slash, and the getter hands the value out
        /// exactly as stored, without normalizing separators.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:/")]
        public string path {
            get {
                // The indexer key must match the property name, because the base class looks
                // values up by that name; renaming one without the other breaks the lookup.
                return ((string)(this["path"]));
            }
            set {
                // Assignment changes only the value held by this instance; writing it to the
                // user's settings store needs a separate Save call on the base class. Every setter
                // below follows the same pattern.
                this["path"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("demo")]
        public string nip {
            get {
                return ((string)(this["nip"]));
            }
            set {
                this["nip"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("demo")]
        public string klucz {
            get {
                return ((string)(this["klucz"]));
            }
            set {
                this["klucz"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("demo")]
        public string nipy {
            get {
                return ((string)(this["nipy"]));
            }
            set {
                this["nipy"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("demo")]
        public string klucze {
            get {
                return ((string)(this["klucze"]));
            }
            set {
                this["klucze"] = value;
            }
        }
        
        /// <summary>
        /// The doubled backslash is a C# escape, so the default value holds a single backslash
        /// between "(local)" and the name after it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("(local)\\INSERTGT")]
        public string server {
            get {
                return ((string)(this["server"]));
            }
            set {
                this["server"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("nazwa_bazy")]
        public string db {
            get {
                return ((string)(this["db"]));
            }
            set {
                this["db"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("sa")]
        public string user {
            get {
                return ((string)(this["user"]));
            }
            set {
                this["user"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string pass {
            get {
                return ((string)(this["pass"]));
            }
            set {
                this["pass"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool autoUruchom {
            get {
                // The indexer returns object, so the value is unboxed to bool here; the default
                // text "True" is converted to true by the settings infrastructure before it
                // reaches this cast.
                return ((bool)(this["autoUruchom"]));
            }
            set {
                this["autoUruchom"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool autentykacja {
            get {
                return ((bool)(this["autentykacja"]));
            }
            set {
                this["autentykacja"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InsUser {
            get {
                return ((string)(this["InsUser"]));
            }
            set {
                this["InsUser"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InsHaslo {
            get {
                return ((string)(this["InsHaslo"]));
            }
            set {
                this["InsHaslo"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int InsUserId {
            get {
                // The default "0" is converted to the int 0 before this unboxing cast.
                return ((int)(this["InsUserId"]));
            }
            set {
                this["InsUserId"] = value;
            }
        }
    }
}
