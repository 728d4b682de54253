// Stand-in for Internet Explorer's mshtml interop (a host program, not rebuilt): only the types and
// members the BHO calls, and small in-memory document, elements, window and event that a host drives.
// No script engine: execScript keeps each script in order; the page's JavaScript is not run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace mshtml
{
    public interface DispHTMLDocument
    {
        IHTMLElement getElementById(string v);
        IHTMLElement createElement(string eTag);
        IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
        IHTMLWindow2 parentWindow { get; }
        string cookie { get; set; }
        object open(string url, object name, object features, object replace);
    }

    public interface HTMLDocument : DispHTMLDocument
    {
    }

    public interface IHTMLWindow2
    {
        object execScript(string code, string language);
        IHTMLEventObj @event { get; }
    }

    public interface IHTMLElement
    {
        string id { get; set; }
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
        object getAttribute(string strAttributeName, int lFlags);
        object onclick { get; set; }
    }

    public interface IHTMLEventObj
    {
        IHTMLElement srcElement { get; }
    }

    public interface IHTMLDOMNode
    {
        object attributes { get; }
    }

    public interface IHTMLAttributeCollection : IEnumerable
    {
    }

    public interface IHTMLDOMAttribute
    {
        bool specified { get; }
    }

    public interface IHTMLDOMAttribute2
    {
        string name { get; }
        string value { get; }
    }

    public class Document : HTMLDocument
    {
        public readonly List<Element> Elements = new List<Element>();
        public readonly Window Window = new Window();
        public string cookie { get; set; }
        public IHTMLWindow2 parentWindow { get { return Window; } }

        public IHTMLElement getElementById(string v)
        {
            return Elements.Find(e => e.id == v);
        }

        public IHTMLElement createElement(string eTag)
        {
            return new Element(this, eTag);
        }

        public IHTMLDOMNode appendChild(IHTMLDOMNode newChild)
        {
            Elements.Add((Element)newChild);
            return newChild;
        }

        public object open(string url, object name, object features, object replace)
        {
            Elements.Clear();
            return this;
        }
    }

    public class Window : IHTMLWindow2
    {
        public readonly List<string> Scripts = new List<string>();
        public event Action<string> ScriptExecuted;
        public IHTMLEventObj @event { get; set; }

        public object execScript(string code, string language)
        {
            lock (Scripts)
                Scripts.Add(code);
            if (ScriptExecuted != null)
                ScriptExecuted(code);
            return null;
        }
    }

    public class Element : IHTMLElement, IHTMLDOMNode, IHTMLAttributeCollection
    {
        public readonly Document Document;
        public readonly string TagName;
        public readonly List<Attribute> Attributes = new List<Attribute>();
        public object onclick { get; set; }

        public Element(Document document, string tagName)
        {
            Document = document;
            TagName = tagName;
        }

        public string id
        {
            get { return getAttribute("id", 0) as string; }
            set { setAttribute("id", value, 1); }
        }

        public object attributes { get { return this; } }

        public IEnumerator GetEnumerator()
        {
            return Attributes.GetEnumerator();
        }

        public object getAttribute(string strAttributeName, int lFlags)
        {
            Attribute a = Attributes.Find(x => string.Equals(x.name, strAttributeName, StringComparison.OrdinalIgnoreCase));
            return a == null ? null : a.value;
        }

        /// <summary>
        /// Both getAttribute and setAttribute ignore lFlags and match names regardless of case.
        /// Internet Explorer matches case-sensitively when lFlags is 1.
        /// </summary>
        public void setAttribute(string strAttributeName, object AttributeValue, int lFlags)
        {
            Attributes.RemoveAll(x => string.Equals(x.name, strAttributeName, StringComparison.OrdinalIgnoreCase));
            Attributes.Add(new Attribute(strAttributeName, Convert.ToString(AttributeValue), true));
        }

        // As IE does for a script handler: the window's event is set, then the handler's default member is called.
        public void click()
        {
            Document.Window.@event = new EventObj(this);
            if (onclick == null)
                return;
            foreach (MethodInfo m in onclick.GetType().GetMethods())
            {
                DispIdAttribute d = (DispIdAttribute)System.Attribute.GetCustomAttribute(m, typeof(DispIdAttribute));
                if (d != null && d.Value == 0)
                    m.Invoke(onclick, null);
            }
        }
    }

    public class Attribute : IHTMLDOMAttribute, IHTMLDOMAttribute2
    {
        public string name { get; private set; }
        public string value { get; private set; }
        public bool specified { get; private set; }

        public Attribute(string name, string value, bool specified)
        {
            this.name = name;
            this.value = value;
            this.specified = specified;
        }
    }

    public class EventObj : IHTMLEventObj
    {
        public IHTMLElement srcElement { get; private set; }

        public EventObj(IHTMLElement srcElement)
        {
            this.srcElement = srcElement;
        }
    }
}
