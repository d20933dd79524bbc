namespace Punto_de_Venta.Properties {
    /// <summary>The settings the older version's pages read (store data, theme, float).</summary>
    internal sealed partial class Settings {

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Light")]
        public string Luz_app {
            get { return ((string)(this["Luz_app"])); }
            set { this["Luz_app"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Blue")]
        public string color_principal {
            get { return ((string)(this["color_principal"])); }
            set { this["color_principal"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Lime")]
        public string color_secundario {
            get { return ((string)(this["color_secundario"])); }
            set { this["color_secundario"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_nombre_tienda {
            get { return ((string)(this["s_nombre_tienda"])); }
            set { this["s_nombre_tienda"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_rfc {
            get { return ((string)(this["s_rfc"])); }
            set { this["s_rfc"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_num_calle {
            get { return ((string)(this["s_num_calle"])); }
            set { this["s_num_calle"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_col_cp {
            get { return ((string)(this["s_col_cp"])); }
            set { this["s_col_cp"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_cd_estado {
            get { return ((string)(this["s_cd_estado"])); }
            set { this["s_cd_estado"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_pais {
            get { return ((string)(this["s_pais"])); }
            set { this["s_pais"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string s_saludo {
            get { return ((string)(this["s_saludo"])); }
            set { this["s_saludo"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public decimal _dinero_base {
            get { return ((decimal)(this["_dinero_base"])); }
            set { this["_dinero_base"] = value; }
        }
    }
}
