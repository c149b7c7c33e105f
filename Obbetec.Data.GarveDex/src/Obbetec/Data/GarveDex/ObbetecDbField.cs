/*
 * Builds per-column metadata from a native FIELD_INFO record and maps the server's ObbetecDbType
 * values to .NET types. The constructor reads the name, ids, precision, scale and visibility-mask
 * bits once, then derives the .NET type through SystemTypeFromObbetecDataType. That mapping
 * throws UnsupportedDataType for any type it does not list, so building a field for such a column
 * fails. Value, IsNull, IsNullable, IsDefault, FieldSize and BaseName are not read from FIELD_INFO
 * and are left for callers to set.
 */
using System;

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// <para>
	/// Internal use only. Raised when a database type has no matching System.Type.
	/// </para>
	/// </summary>
	/// 
	internal class UnsupportedDataType : Exception
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public UnsupportedDataType(int dbType)
		{
			// The Message override returns this text, which carries the numeric type code.
			message = string.Format("Unsuported db type {0}", dbType);
		}

		public override string Message
		{
			get
			{
				return message;
			}
		}

		public string message;

	}

	public class ObbetecDbField
	{
		/// <summary>
		/// Construct the ObbetecDBField instance from a FIELD_INFO structure
		/// </summary>
		/// <param name="field"> FIELD_INFO structure describing this field</param>
		public ObbetecDbField(scdriverNative.FIELD_INFO field)
		{
			this.fieldInfo = field;
			// Uses FIELD_INFO's own GetType member, whose result is cast to ObbetecDbType.
			this.obbetecDataType = (ObbetecDbType)field.GetType();
			// For an unmapped type this throws UnsupportedDataType, so no instance is created.
			this.dataType = ObbetecDbField.SystemTypeFromObbetecDataType(obbetecDataType);
			// A new field starts as null, not default and not nullable, while FieldSize, Value and
			// BaseName keep their zero or null defaults until set.
			this.isNull = true;
			this.isDefault = false;
			this.isNullable = false;
			this.fieldName = field.GetName();
			// Visibility-mask bits: 4 marks a primary-key column, 8 marks a partition column, and
			// 2 clears Visible. For example, a mask of 6 gives IsPrimaryKey true, IsPartitionField
			// false and Visible false.
			this.isPrimaryKey = ((field.GetVisibilityMask() & 4) != 0);
			this.isPartitionField = ((this.fieldInfo.GetVisibilityMask() & 8) != 0);
			this.ordinal = this.fieldInfo.GetId();
			// Stored as int and widened to UInt64 by TableOrdinal.
			this.tableOrdinal = (int)this.fieldInfo.GetTableId();
			this.visible = ((this.fieldInfo.GetVisibilityMask() & 2) == 0);
			this.precision = this.fieldInfo.GetPrecision();
			this.scale = this.fieldInfo.GetScale();
		}


		/// <summary>
		/// Raw field information
		/// </summary>
		public scdriverNative.FIELD_INFO FieldInfo
		{
			get
			{
				return this.fieldInfo;
			}
		}


		/// <summary>
		/// Name of field
		/// </summary>

		public string FieldName
		{
			get
			{
				return this.fieldName;
			}
		}

		/// <summary>
		/// BaseName
		/// </summary>
		public string BaseName
		{
			get
			{
				return this.baseName;
			}
			set
			{
				this.baseName = value;
			}
		}


		/// <summary>
		/// Returns the full name of the field's System.Type.
		/// </summary>

		public string DataTypeName
		{
			get
			{
				// dataType is only ever assigned through the mapping, which either returns a type
				// or throws, so it is set on every constructed instance.
				return this.dataType.FullName;
			}
		}


		/// <summary>
		/// Returns the data type of the field
		/// </summary>
		public System.Type FieldType
		{
			get
			{
				return this.dataType;
			}
		}


		/// <summary>
		/// Returns obbetec db field type
		/// </summary>
		public ObbetecDbType FieldObbetecType
		{
			get
			{
				return this.obbetecDataType;
			}
			set
			{
				// Recomputing dataType through the same mapping the constructor uses keeps
				// FieldType in step with the new server type.
				this.obbetecDataType = value;
				this.dataType = ObbetecDbField.SystemTypeFromObbetecDataType(value);
			}
		}


		/// <summary>
		/// Returns the value stored in this field.
		/// </summary>
		public object Value
		{
			get
			{
				return this.value;
			}
			set
			{
				this.value = value;
			}
		}

		/// <summary>
		/// is the data in this field null?
		/// </summary>
		public bool IsNull
		{
			// MarshalAs U1 marshals this bool as a single byte for native callers, and the other
			// bool accessors here do the same.
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return this.isNull;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			 	set
			{
				this.isNull = value;
			}
		}


		/// <summary>
		/// Is this field nullable?
		/// </summary>
		public bool IsNullable
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return this.isNullable;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			 	set
			{
				this.isNullable = value;
			}
		}


	    /// <summary>
		/// FieldSize
		/// </summary>
		public int FieldSize
		{
			get
			{
				return this.fieldSize;
			}
			set
			{
				this.fieldSize = value;
			}
		}
		
		/// <summary>
		/// is this field set to some default value?
		/// </summary>
		public bool IsDefault
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return this.isDefault;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			 	set
			{
				this.isDefault = value;
			}
		}

		/// <summary>
		/// Does this field participate in this tables primary key?
		/// </summary>
		public bool IsPrimaryKey
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return this.isPrimaryKey;
			}
		}


		public bool IsPartitionField
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return this.isPartitionField;
			}
		}

		/// <summary>
		/// What is the ordinal position of this field in its table
		/// </summary>

		public Int16 Ordinal
		{
			get
			{
				// A narrowing cast, so only the low 16 bits of the id from GetId are kept.
				return (Int16)this.ordinal;
			}
		}
		
		/// <summary>
		/// What is the ordinal position of this fields Table in its Catalog?
		/// </summary>
		public System.UInt64 TableOrdinal
		{
			get
			{
				return (System.UInt64)this.tableOrdinal;
			}
		}

		/// <summary>
		/// Is this field visible, that is should it normally be seen
		/// </summary>
		/// 
		public bool Visible
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return this.visible;
			}
		}
		

		/// <summary>
		/// Numeric precision
		/// </summary>
		public Int16 Precision
		{
			get
			{
				return this.precision;
			}
		}

		/// <summary>
		/// numeric scale
		/// </summary>
		public Int16 Scale
		{
			get
			{
				return this.scale;
			}
		}

		/// <summary>
		/// ObbetecDbType to System.Type
		/// </summary>
        public static System.Type SystemTypeFromObbetecDataType(ObbetecDbType _obbetecDataType)
        {
            System.Type _type;

            // Several server types share one .NET type: Char (VarChar), Text, NVarChar and NText
            // map to string, BigInt and UniqueIdentifier map to Int64, and Decimal, SmallMoney and
            // Money map to decimal. Null maps to DBNull, and Blob maps to System.Array rather than
            // a concrete array type.
            switch (_obbetecDataType)
            {
                case ObbetecDbType.Null:
                    _type = typeof(System.DBNull);
                    break;
                case ObbetecDbType.SmallInt:
                    _type = typeof(System.Int16);
                    break;
                case ObbetecDbType.Int:
                    _type = typeof(System.Int32);
                    break;
                case ObbetecDbType.Float:
                    _type = typeof(float);
                    break;
                case ObbetecDbType.Double:
                    _type = typeof(double);
                    break;
                case ObbetecDbType.Char:
                    _type = typeof(string);
                    break;
                case ObbetecDbType.Blob:
                    _type = typeof(System.Array);
                    break;
                case ObbetecDbType.DateTime:
                    _type = typeof(System.DateTime);
                    break;
                case ObbetecDbType.Text:
                    _type = typeof(string);
                    break;
                case ObbetecDbType.NText:
                    _type = typeof(string);
                    break;
                case ObbetecDbType.NVarChar:
                    _type = typeof(string);
                    break;
                case ObbetecDbType.Guid:
                    _type = typeof(System.Guid);
                    break;
                case ObbetecDbType.BigInt:
                    _type = typeof(System.Int64);
                    break;
                case ObbetecDbType.UniqueIdentifier:
                    _type = typeof(System.Int64);
                    break;
                case ObbetecDbType.Decimal:
                    _type = typeof(decimal);
                    break;
                case ObbetecDbType.SmallMoney:
                    _type = typeof(decimal);
                    break;
                case ObbetecDbType.Money:
                    _type = typeof(decimal);
                    break;
                case ObbetecDbType.Bit:
                    _type = typeof(System.Boolean);
                    break;
                default:
                    // Any value not listed above ends here, for example an integer cast to
                    // ObbetecDbType that matches no case, and its numeric code goes into the
                    // exception message.
                    throw new UnsupportedDataType((int)_obbetecDataType);
            }

            return _type;
        }

        /// <summary>
        /// Returned unchanged by FieldInfo, while the metadata fields below are copied from it once
        /// at construction and not refreshed.
        /// </summary>
        private scdriverNative.FIELD_INFO fieldInfo;
		private string fieldName;
		private bool isPrimaryKey;
		private bool isPartitionField;
		private int ordinal;
		private int tableOrdinal;
		private bool visible;
		private System.Int16 precision;
		private System.Int16 scale;
		private string baseName;
		private System.Type dataType;
		private ObbetecDbType obbetecDataType;
		/// <summary>
		/// isNull is not derived from value, so callers set Value and IsNull separately.
		/// </summary>
		private System.Object value;
		private bool isNull;
		private bool isNullable ;
		private bool isDefault ;
		private int fieldSize;

	}
}
