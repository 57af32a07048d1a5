/*
 * Keeps items in arrival order and drops those whose date, read through the supplied function, is
 * more than DaysToKeep days before now. Pruning removes entries only from the front, and only on
 * Enqueue, Dequeue and setting DaysToKeep. An old item queued behind a newer one therefore stays
 * until the newer one leaves. Count and enumeration do not prune, so they can include expired
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A time based queue, with "forgetfulness"
/// </summary>
public class TimeLimitedQueue<T>
{
	private int _daysToKeep;
	private readonly System.Func<T, DateTime> _getDate;
	private readonly Queue<DatedObject> _queue = new Queue<DatedObject>();

	public TimeLimitedQueue ( int daysToKeep, System.Func<T, DateTime> getDate )
	{
		DaysToKeep = daysToKeep;
		_getDate = getDate ?? throw new ArgumentNullException ( "getDate" );
	}

	public int DaysToKeep
	{
		get => _daysToKeep;
		set
		{
			// Zero or negative values fall back to 7 days instead of being rejected.
			if ( value <= 0 )
			{
				_daysToKeep = 7;
			}
			else
			{
				_daysToKeep = value;
			}

			Cleanup ();
		}
	}

	public IEnumerable<T> AsEnumerable()
	{
		return _queue.Select ( datedObj => datedObj.Object );
	}

	public IEnumerator<T> GetEnumerator ()
	{
		return _queue.Select ( o => o.Object ).GetEnumerator ();
	}

	public void Enqueue ( T obj )
	{
		// The date is read once at enqueue time and stored. Later changes that would alter what
		// getDate returns for the object do not move its cutoff.
		DateTime newDate = _getDate ( obj );

		_queue.Enqueue ( new DatedObject () { Object = obj, Date = newDate } );
		Cleanup ();
	}

	public T Dequeue ()
	{
		// Pruning first means an expired head is discarded and never returned. If every item has
		// expired, this throws even though Count was nonzero beforehand.
		Cleanup ();
		if ( _queue.Count == 0 )
		{
			throw new InvalidOperationException ( "The queue is empty." );
		}

		var datedObj = _queue.Dequeue ();
		return datedObj.Object;
	}

	public int Count
	{
		get { return _queue.Count; }
	}

	private void Cleanup ()
	{
		// Uses local time. With 7 days at noon, items dated before noon seven days earlier are
		// removed.
		var cutoff = DateTime.Now.AddDays ( -_daysToKeep );
		while ( _queue.Count > 0 && _queue.Peek ().Date < cutoff )
		{
			_queue.Dequeue ();
		}
	}

	private class DatedObject
	{
		public DateTime Date { get; set; }
		public T Object { get; set; }
	}
}
