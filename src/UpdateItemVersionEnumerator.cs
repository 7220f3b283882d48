/*
 * Yields, in list order, the items of a list whose Version lies between from and to with both ends
 * included, and acts as its own IEnumerable. Because GetEnumerator returns the same instance, a
 * second foreach continues from where the first one ended unless Reset is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Plugin.ScriptEngine.Interfaces;

internal class UpdateItemVersionEnumerator : IEnumerator<IUpdateItem>, IEnumerable<IUpdateItem>
{
    private List<IUpdateItem> _items;
    private int _position;
    private Version _from;
    private Version _to;

    public UpdateItemVersionEnumerator(List<IUpdateItem> itemList, Version from, Version to)
    {
        // The list is kept by reference, so changes made to it during enumeration change what is
        // yielded.
        _items = itemList;
        _position = -1;
        _from = from;
        _to = to;
    }

    #region IEnumerator<IUpdateItem> Members

    public IUpdateItem Current
    {
        get
        {
            if (_position < 0 || _position == _items.Count)
                throw new InvalidOperationException();
            else
                return _items[_position];
        }
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion

    #region IEnumerator Members

    object IEnumerator.Current
    {
        get { return Current; }
    }

    public bool MoveNext()
    {
        while (_position < _items.Count)
        {
            _position++;
            if (_position < _items.Count
                && _items[_position].Version.CompareTo(_from) >= 0
                && _items[_position].Version.CompareTo(_to) <= 0)
            {
                return true;
            }
        }
        return false;
    }

    public void Reset()
    {
        _position = -1;
    }

    #endregion

    #region IEnumerable<IUpdateItem> Members

    public IEnumerator<IUpdateItem> GetEnumerator()
    {
        return this;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this;
    }

    #endregion
}
