/*
 * Converts between string, bool and int through Variant.CastTo. It uses the shared VariantCast
 * instance when that instance implements the requested pair, and otherwise a fallback that throws
 * NotSupportedException.
 */
using System;

namespace Zalnovel.Model {
 class VariantCast : IVariantCast<string, string>, IVariantCast<string, bool>, IVariantCast<bool, string>, IVariantCast<int, string> {
   public string CastTo(string value) {
     return value;
   }

   public string CastTo(bool value) {
     return value ? "True" : "False";
   }

   /// <summary>
   /// Text that does not parse, such as "abc", yields 0.
   /// </summary>
   int IVariantCast<int, string>.CastTo(string value) {
     int result;
     return int.TryParse(value, out result) ? result : 0;
   }

   bool IVariantCast<bool, string>.CastTo(string value) {
      // Only the exact text "True" gives true; "true" gives false.
      return value == "True";
    }

    public static VariantCast P = new VariantCast();
  }

 public class VariantCast<TX, TY> : IVariantCast<TX, TY> {
   /// <summary>
   /// Resolved once per type pair: CastTo&lt;int, string&gt; finds the explicit implementation
   /// above, while CastTo&lt;int, bool&gt; gets this throwing class.
   /// </summary>
   public static readonly IVariantCast<TX, TY> P = (VariantCast.P as IVariantCast<TX, TY>) ?? new VariantCast<TX, TY>();

   TX IVariantCast<TX, TY>.CastTo(TY value) {
     throw new System.NotSupportedException();
   }
 }

  public static class Variant {
    public static TX CastTo<TX, TY>(TY value) {
      return VariantCast<TX, TY>.P.CastTo(value);
    }
  }
}
