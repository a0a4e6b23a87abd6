/*
 * Wraps a certificate string. The constructor rejects null, ToString returns the text unchanged,
 * and the implicit conversion from string maps null to a null reference instead of throwing.
 */
using System;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  public class Base64Certificate
  {
    private string certificate;

    public Base64Certificate(string value)
    {
      if (value == null)
        throw new System.ArgumentNullException();
      this.certificate = value;
    }

    public override string ToString()
    {
      return this.certificate;
    }

    public static implicit operator Base64Certificate(string value)
    {
      if (value != null)
        return new Base64Certificate(value);
      return (Base64Certificate) null;
    }
  }
}
