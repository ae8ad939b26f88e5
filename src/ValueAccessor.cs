/*
 * Turns a textual specifier such as "a.b(x, y(z))" into a chain of reflection-based accessors that
 * read or write a value of a .NET object. The dotted path becomes links joined through next, each
 * reading a public field or property and passing the result on. The parenthesised list becomes
 * child accessors held by the last link. ParseSpecifier and Create call each other for nested
 * lists. When children cannot be resolved on the member type, arrays retry on their element type,
 * and other enumerables get late-bound children that are resolved per runtime type and cached.
 */
using System;
using System.Collections;
using System.Reflection;
namespace Mosel
{
  internal abstract class ValueAccessor
  {
    /// <summary>
    /// Following link in the path chain, or null on the last link; reads and writes hand the member
    /// they fetch on to it.
    /// </summary>
    protected internal ValueAccessor next;
    /// <summary>
    /// Child accessors for the parenthesised field list; Create fills it only on the last link, so
    /// earlier links keep it empty.
    /// </summary>
    protected internal IList fields;

    internal abstract Object GetValue(Object obj);
    internal abstract void SetValue(Object obj, Object val);

    protected internal ValueAccessor()
    {
      next = null;
      fields = new ArrayList();
    }

    /// <summary>
    /// Walks next to the last link and returns its children, since that is where Create attaches
    /// them.
    /// </summary>
    internal IList FieldAccessors
    {
      get
      {
        if(next!=null)
          return next.FieldAccessors;
        else
          return fields;
      }
    }

    /// <summary>
    /// Resolves against the runtime type of obj, so obj must not be null.
    /// </summary>
    internal static ValueAccessor Create(Object obj, string specifier)
    {
      string[] path, fieldSpecifiers;
      ParseSpecifier(specifier, out path, out fieldSpecifiers);
      return Create(obj.GetType(), path, 0, fieldSpecifiers);
    }

    /// <summary>
    /// Splits spc at its first '(' into a dotted path and the top-level comma-separated entries of
    /// the list, keeping nested lists inside their entry. For "a.b(x, y(z))" the path is {"a","b"};
    /// at the comma depth is 1, so "x" is cut, and at the last ')' depth is back to 0, so "y(z)" is
    /// cut.
    /// </summary>
    protected static void ParseSpecifier(string spc, out string[] path, out string[] fields)
    {
      string pathPart = spc;
      string fieldPart = "()";
      int splitPos = pathPart.IndexOf('(');
      if(splitPos>-1)
      {
        fieldPart = pathPart.Substring(splitPos);
        pathPart = pathPart.Substring(0,splitPos);
      }
      path = pathPart.Split('.');

      ArrayList found = new ArrayList();
      int depth = 0;
      int pos = 0;
      int start = 1;
      while(pos<fieldPart.Length)
      {
        char c = fieldPart[pos];
        if(c=='(')
          depth++;
        else if(c==')')
          depth--;
        if((c==')' && depth==0) || (c==',' && depth==1))
        {
          string fld = fieldPart.Substring(start, pos-start).Trim();
          // Empty entries, as in "()" or "(a,,b)", are dropped.
          if(fld.Length>0)
            found.Add(fld);
          start = pos+1;
        }
        pos++;
      }
      // Unbalanced brackets, or text after the list's closing bracket, leave depth or start off
      // their end values and are rejected.
      if(depth!=0 || start!=fieldPart.Length)
        throw new XPRMException("Unable to parse field specifiers '{0}'", fieldPart);
      fields = (string[])found.ToArray(typeof(string));
    }

    /// <summary>
    /// Builds the link for path[pathPos] on type, then recurses with the member's declared type;
    /// fieldSpecifiers are resolved only at the last link.
    /// </summary>
    internal static ValueAccessor Create(Type type, string[] path, int pathPos, string[] fieldSpecifiers)
    {
      string member;
      if(path.Length==0)
        member = "";
      else
        member = path[pathPos].Trim();

      ValueAccessor acc;
      Type memberType;
      if(member.Length==0)
      {
        acc = new ValueAccessor_This();
        memberType = type;
      }
      else
      {
        // A public field wins over a property of the same name; if neither exists, an
        // XPRMException is thrown.
        FieldInfo fi = type.GetField(member);
        if(fi!=null)
        {
          acc = new ValueAccessor_Field(fi);
          memberType = fi.FieldType;
        }
        else
        {
          PropertyInfo pi = type.GetProperty(member);
          if(pi!=null)
          {
            acc = new ValueAccessor_Property(pi);
            memberType = pi.PropertyType;
          }
          else
            throw new XPRMException("Field or property '{0}' not found within type '{1}'", member, type.Name);
        }
      }

      if(pathPos+1<path.Length)
      {
        acc.next = Create(memberType, path, pathPos+1, fieldSpecifiers);
      }
      else
      {
        try
        {
          acc.fields = CreateFieldSpecifiers(memberType, fieldSpecifiers);
        }
        catch(XPRMException)
        {
          // When the children fail on the member type itself, an array retries on its element type
          // and another IEnumerable defers to late binding; anything else rethrows the original
          // error.
          if(memberType.IsArray)
            acc.fields = CreateFieldSpecifiers(memberType.GetElementType(), fieldSpecifiers);
          else if(typeof(IEnumerable).IsAssignableFrom(memberType))
            acc.fields = CreateLateBoundFieldSpecifiers(fieldSpecifiers);
          else
            throw;
        }
      }
      return acc;
    }

    protected static IList CreateFieldSpecifiers(Type type, string[] fieldSpecifiers)
    {
      IList ret = new ArrayList();
      foreach(string spc in fieldSpecifiers)
      {
        string[] path, subFields;
        ParseSpecifier(spc, out path, out subFields);
        ret.Add(Create(type, path, 0, subFields));
      }
      return ret;
    }

    /// <summary>
    /// Builds one late-bound child per specifier without consulting any type, so no member lookup
    /// can fail here.
    /// </summary>
    protected static IList CreateLateBoundFieldSpecifiers(string[] fieldSpecifiers)
    {
      IList ret = new ArrayList();
      foreach(string spc in fieldSpecifiers)
      {
        string[] path, subFields;
        ParseSpecifier(spc, out path, out subFields);
        ret.Add(new ValueAccessor_LateBound(path, subFields));
      }
      return ret;
    }
  }

  /// <summary>
  /// Resolves its path only when given an object, building a typed chain for that object's runtime
  /// type and reusing it from bufferedAccessors for later objects of the same type.
  /// </summary>
  internal class ValueAccessor_LateBound : ValueAccessor
  {
    private string[] path;
    private string[] fieldSpecifiers;
    private Hashtable bufferedAccessors;

    protected internal ValueAccessor_LateBound(string[] path, string[] fieldSpecifiers)
    {
      this.path = path;
      this.fieldSpecifiers = fieldSpecifiers;
      bufferedAccessors = new Hashtable();
      next = null;
      // These late-bound children are what FieldAccessors returns here, apart from the typed
      // chains built on access.
      for(int i=0; i<fieldSpecifiers.Length; i++)
      {
        string[] subPath, subFields;
        ValueAccessor.ParseSpecifier(fieldSpecifiers[i], out subPath, out subFields);
        fields.Add(new ValueAccessor_LateBound(subPath, subFields));
      }
    }

    internal override Object GetValue(Object obj)
    {
      Type type = obj.GetType();
      ValueAccessor acc = (ValueAccessor)bufferedAccessors[type];
      if(acc==null)
      {
        acc = ValueAccessor.Create(type, path, 0, fieldSpecifiers);
        bufferedAccessors[type] = acc;
      }
      return acc.GetValue(obj);
    }

    internal override void SetValue(Object obj, Object val)
    {
      Type type = obj.GetType();
      ValueAccessor acc = (ValueAccessor)bufferedAccessors[type];
      if(acc==null)
      {
        acc = ValueAccessor.Create(type, path, 0, fieldSpecifiers);
        bufferedAccessors[type] = acc;
      }
      acc.SetValue(obj, val);
    }
  }

  internal class ValueAccessor_Field : ValueAccessor
  {
    private FieldInfo fld;

    protected internal ValueAccessor_Field(FieldInfo fld)
    {
      this.fld = fld;
    }

    internal override Object GetValue(Object obj)
    {
      if(obj==null)
        throw new NullReferenceException();
      obj = fld.GetValue(obj);
      if(next==null)
        return obj;
      else
        return next.GetValue(obj);
    }

    internal override void SetValue(Object obj, Object val)
    {
      if(obj==null)
        throw new NullReferenceException();
      if(next!=null)
      {
        // A struct member is a copy: the changed copy is written back into obj.
        Object member = fld.GetValue(obj);
        next.SetValue(member, val);
        if(fld.FieldType.IsValueType)
          fld.SetValue(obj, member);
      }
      else
        fld.SetValue(obj, val);
    }
  }

  internal class ValueAccessor_Property : ValueAccessor
  {
    private PropertyInfo prop;

    protected internal ValueAccessor_Property(PropertyInfo prop)
    {
      this.prop = prop;
    }

    internal override Object GetValue(Object obj)
    {
      if(obj==null)
        throw new NullReferenceException();
      obj = prop.GetValue(obj, null);
      if(next==null)
        return obj;
      else
        return next.GetValue(obj);
    }

    internal override void SetValue(Object obj, Object val)
    {
      if(obj==null)
        throw new NullReferenceException();
      if(next!=null)
      {
        // A struct property returns a copy: the changed copy is written back through the setter.
        Object member = prop.GetValue(obj, null);
        next.SetValue(member, val);
        if(prop.PropertyType.IsValueType)
          prop.SetValue(obj, member, null);
      }
      else
        prop.SetValue(obj, val, null);
    }
  }

  internal class ValueAccessor_This : ValueAccessor
  {
    internal ValueAccessor_This()
    {
    }

    internal override Object GetValue(Object obj)
    {
      return obj;
    }

    /// <summary>
    /// The object itself cannot be replaced, so only a following link can take the value.
    /// </summary>
    internal override void SetValue(Object obj, Object val)
    {
      if(next!=null)
        next.SetValue(obj, val);
      else
        throw new XPRMException("Cannot set value of this object");
    }
  }

  /// <summary>
  /// Ignores the object: GetValue returns 1 on the first call, then 2, 3 and so on, and SetValue
  /// does nothing.
  /// </summary>
  internal class ValueAccessor_Counter : ValueAccessor
  {
    private int num;

    internal ValueAccessor_Counter()
    {
      num = 0;
    }

    internal override Object GetValue(Object obj)
    {
      return ++num;
    }

    internal override void SetValue(Object obj, Object val)
    {
    }
  }

  /// <summary>
  /// Reads the element at ArrayIndex, 0 unless changed, of the Array passed as obj, then continues
  /// along next if set.
  /// </summary>
  internal class ValueAccessor_ArrayElement : ValueAccessor
  {
    internal int ArrayIndex;

    internal ValueAccessor_ArrayElement()
    {
      ArrayIndex = 0;
    }

    internal override Object GetValue(Object obj)
    {
      Object elem = ((Array)obj).GetValue(ArrayIndex);
      if(next!=null)
        return next.GetValue(elem);
      else
        return elem;
    }

    internal override void SetValue(Object obj, Object val)
    {
      ((Array)obj).SetValue(val, ArrayIndex);
    }
  }
}
