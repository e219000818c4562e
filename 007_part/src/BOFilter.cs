/*
 * Holds one field's filter condition: an operator, up to two operands, a list of values and a
 * plain-text flag.
 */
using CLDBCommon;
using System;
using System.Collections.Generic;

public class BOFilter
{
   public string op { get; set; }
   public Object val1 { get; set; }
   public Object val2 { get; set; }
   public List<object> vals { get { return m_lVals; } set { m_lVals = value; } }
   public bool plainText { get; set; }
   private List<object> m_lVals = new List<object>();
}
