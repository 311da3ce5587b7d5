/*
 * XML-serializable contracts for two messages: set_snapshot_data carries a profile id and a list
 * of snapshot entries, and create_layouts a profile id and a list of layouts, each with its class,
 * id and trigram list. The properties only store values; XmlSerializer maps each public property
 * to a child element of the same name.
 */
using System.Xml.Serialization;

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public class set_snapshot_data {

    private string profile_idField;

    private set_snapshot_dataSnapshot_data[] snapshot_data_setField;

    public string profile_id {
        get {
            return this.profile_idField;
        }
        set {
            this.profile_idField = value;
        }
    }

    /// <summary>
    /// Serialized as a snapshot_data_set wrapper element holding one snapshot_data element per
    /// entry; null entries are omitted rather than written as nil.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("snapshot_data", IsNullable = false)]
    public set_snapshot_dataSnapshot_data[] snapshot_data_set {
        get {
            return this.snapshot_data_setField;
        }
        set {
            this.snapshot_data_setField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class set_snapshot_dataSnapshot_data {

    private System.DateTime createdField;

    private System.DateTime last_accessedField;

    private string model_dataField;

    private string model_idField;

    private ushort usage_countField;

    /// <summary>
    /// DateTime values are written in XML dateTime form; as value types, both dates are always
    /// emitted, even when never set.
    /// </summary>
    public System.DateTime created {
        get {
            return this.createdField;
        }
        set {
            this.createdField = value;
        }
    }

    public System.DateTime last_accessed {
        get {
            return this.last_accessedField;
        }
        set {
            this.last_accessedField = value;
        }
    }

    public string model_data {
        get {
            return this.model_dataField;
        }
        set {
            this.model_dataField = value;
        }
    }

    public string model_id {
        get {
            return this.model_idField;
        }
        set {
            this.model_idField = value;
        }
    }

    /// <summary>
    /// ushort limits the count to 0..65535; XML values outside that range fail deserialization.
    /// </summary>
    public ushort usage_count {
        get {
            return this.usage_countField;
        }
        set {
            this.usage_countField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public class create_layouts {

    private string profile_idField;

    private create_layoutsLayout[] layout_setField;

    public string profile_id {
        get {
            return this.profile_idField;
        }
        set {
            this.profile_idField = value;
        }
    }

    /// <summary>
    /// Serialized as a layout_set wrapper containing one layout element per entry.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("layout", IsNullable = false)]
    public create_layoutsLayout[] layout_set {
        get {
            return this.layout_setField;
        }
        set {
            this.layout_setField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class create_layoutsLayout {

    /// <summary>
    /// Layout class number, limited to 0..65535 by its ushort type.
    /// </summary>
    private ushort layout_classField;

    private string layout_idField;

    private ulong[] trigram_setField;

    public ushort layout_class {
        get {
            return this.layout_classField;
        }
        set {
            this.layout_classField = value;
        }
    }

    public string layout_id {
        get {
            return this.layout_idField;
        }
        set {
            this.layout_idField = value;
        }
    }

    /// <summary>
    /// Each 64-bit unsigned trigram is written as its own trigram element inside trigram_set.
    /// </summary>
    [System.Xml.Serialization.XmlArrayAttribute()]
    [System.Xml.Serialization.XmlArrayItemAttribute("trigram", IsNullable = false)]
    public ulong[] trigram_set {
        get {
            return this.trigram_setField;
        }
        set {
            this.trigram_setField = value;
        }
    }
}
