/*
 * Plain data holders for an OCR standard: its name, OCR type and the list of parts it yields, each
 * with id, name and integer type.
 */
using System.Collections.Generic;
using CLDBCommon;

public class ESStdOCR : StdBase
{
  public string OCRName { get; set; }
  public CESEnum_OCRType OCRType { get; set; }

  private List<ESOCRPart> m_lstParts = new List<ESOCRPart>();
  public List<ESOCRPart> ResultParts
  {
    get { return m_lstParts; }
    set { m_lstParts = value; }
  }
}

public class ESOCRPart
{
  public string PartName { get; set; }
  public int PartId { get; set; }
  public int PartType { get; set; }
}
