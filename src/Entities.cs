/*
 * Maps barcode templates, their fields and the fields' extra attributes onto the framework's
 * objects. Each static Step names something that Fetch or a holder loads. A bare name is a column.
 * A Step with an entity is a reference whose key is replaced by the loaded object. A Step that
 * also has a column is a list of child rows. The properties only read what was loaded, so a path
 * must be fetched before its property is read.
 */
using System;
using System.Collections.Generic;

using GEst.Common;
using GEst.Common.Fields;
using GEst.Expression;

using VCLib.Entities;


namespace PHARM.Entities
{
  /// <summary>
  /// Тип значения поля шаблона штрих-кода
  /// </summary>
  public enum BarcodeTemplateAttributeValueTypes : byte
  {
    /// <summary>
    /// ValueType stores these numbers as a byte, so changing one changes how stored rows are read.
    /// </summary>
    Int = 1,
    Long = 2,
    String = 3
  }

  /// <summary>
  /// Шаблон штрих-кода для сущности Entity, действующий с BeginDate по EndDate
  /// </summary>
  public class BARCODE_TEMPLATE : BaseObject
  {
    #region Paths

    public static readonly Step siaBarcodeTemplateID = new Step("BarcodeTemplateID");
    public static readonly Step siaBeginDate = new Step("BeginDate");
    public static readonly Step siaEndDate = new Step("EndDate");
    public static readonly Step siaLength = new Step("Length");
    public static readonly Step siaVersion = new Step("Version");
    public static readonly Step sipEntity = new Step("Entity", "VCLib.ENTITIES");
    /// <summary>
    /// Holds the PHARM.BARCODE_TEMPLATE_ATTRIBUTE rows whose BarcodeTemplateID column matches this
    /// template's key. That key column is also BarcodeTemplateID: BARCODE_TEMPLATE without
    /// underscores, plus ID.
    /// </summary>
    public static readonly Step sicBarcodeTemplateAttributes = new Step("BarcodeTemplateAttributes", "PHARM.BARCODE_TEMPLATE_ATTRIBUTE", "BarcodeTemplateID");

    #endregion Paths

    #region Fields

    /// <summary>
    /// Reading Value of a value type that is null or not loaded throws, since Convert.ChangeType
    /// cannot turn null into it, so check IsNull first.
    /// </summary>
    public ObjectField<Guid> BarcodeTemplateID => Field<Guid>(siaBarcodeTemplateID);

    public ObjectField<DateTime> BeginDate => Field<DateTime>(siaBeginDate);

    public ObjectField<DateTime> EndDate => Field<DateTime>(siaEndDate);

    public ObjectField<int> Length => Field<int>(siaLength);

    public ObjectField<int> Version => Field<int>(siaVersion);

    public ENTITIES Entity => Reference<ENTITIES>(sipEntity);

    /// <summary>
    /// The first read turns the loaded list into a List of this type and stores it back, so later
    /// reads return the same list. A collection that was not loaded becomes an empty one.
    /// </summary>
    public List<BARCODE_TEMPLATE_ATTRIBUTE> BarcodeTemplateAttributes => Collection<BARCODE_TEMPLATE_ATTRIBUTE>(sicBarcodeTemplateAttributes);

    #endregion Fields

    public BARCODE_TEMPLATE() : base("PHARM.BARCODE_TEMPLATE") { }

    /// <summary>
    /// Длина штрих-кода в битах
    /// </summary>
    public int GetLength()
    {
      return Length.Value;
    }
  }

  /// <summary>
  /// Поле шаблона штрих-кода: значение лексемы, уложенное в Size бит с бита Position
  /// </summary>
  public class BARCODE_TEMPLATE_ATTRIBUTE : BaseObject
  {
    #region Paths

    public static readonly Step siaLexemPathLink = new Step("LexemPathLink");
    public static readonly Step siaDescription = new Step("Description");
    public static readonly Step sichValueType = new Step("ValueType");
    public static readonly Step siaOrder = new Step("Order");
    public static readonly Step siaSize = new Step("Size");
    public static readonly Step siaName = new Step("Name");
    public static readonly Step siaPosition = new Step("Position");
    public static readonly Step sipBarcodeTemplateAttribute = new Step("BarcodeTemplateAttribute", "PHARM.BARCODE_TEMPLATE_ATTRIBUTE");
    public static readonly Step sicBarcodeTemplateAttributes = new Step("BarcodeTemplateAttributes", "PHARM.BARCODE_TEMPLATE_ATTRIBUTE", "BarcodeTemplateAttribute");
    public static readonly Step sicAdditionalBarcodeAttributes = new Step("AdditionalBarcodeAttributes", "PHARM.ADDITIONAL_BARCODE_ATTRIBUTE", "BarcodeTemplateAttributeID");

    #endregion Paths

    #region Fields

    /// <summary>
    /// Hides the base Description, which is the entity description, only where the object is typed
    /// as this class.
    /// </summary>
    public new ObjectField<string> Description => Field<string>(siaDescription);

    public ObjectField<byte> ValueType => Field<byte>(sichValueType);

    public ObjectField<int> Order => Field<int>(siaOrder);

    public ObjectField<int> Size => Field<int>(siaSize);

    public ObjectField<string> Name => Field<string>(siaName);

    public ObjectField<int> Position => Field<int>(siaPosition);

    /// <summary>
    /// Filled on the first read of LexemValue, so LexemPathLink must be loaded by then, and later
    /// changes to it are not parsed again. A null link makes the Lexem constructor throw.
    /// </summary>
    private Lexem lexemValue;

    /// <summary>
    /// Лексема поля, разобранная из LexemPathLink один раз
    /// </summary>
    public Lexem LexemValue => lexemValue ??= new Lexem(Field<string>(siaLexemPathLink).Value);

    #endregion Fields

    public BARCODE_TEMPLATE_ATTRIBUTE() : base("PHARM.BARCODE_TEMPLATE_ATTRIBUTE") { }

    /// <summary>
    /// Номер первого бита поля в штрих-коде
    /// </summary>
    public int GetPosition()
    {
      return Position.Value;
    }
  }

  /// <summary>
  /// Дополнительный атрибут поля шаблона штрих-кода
  /// </summary>
  public class ADDITIONAL_BARCODE_ATTRIBUTE : BaseObject
  {
    public static readonly Step siaLexem = new Step("Lexem");
    public static readonly Step siaName = new Step("Name");

    public ADDITIONAL_BARCODE_ATTRIBUTE() : base("PHARM.ADDITIONAL_BARCODE_ATTRIBUTE") { }
  }
}
