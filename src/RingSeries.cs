/*
 * Keeps the most recent values up to a fixed capacity of at least 1, overwriting the oldest once
 * full. Values returns them oldest first, so capacity 3 after adding 1, 2, 3 and 4 gives [2, 3,
 * 4].
 */
using System.Collections.Generic;

namespace RankAndFile;

public sealed class RingSeries
{
	private readonly double[] _v;

	private int _start;

	private int _count;

	public int Count => _count;

	public RingSeries(int capacity)
	{
		_v = new double[System.Math.Max(1, capacity)];
	}

	public void Add(double v)
	{
		if (_count < _v.Length)
		{
			_v[(_start + _count) % _v.Length] = v;
			_count++;
		}
		else
		{
			_v[_start] = v;
			_start = (_start + 1) % _v.Length;
		}
	}

	public List<double> Values()
	{
		List<double> list = new List<double>(_count);
		for (int i = 0; i < _count; i++)
		{
			list.Add(_v[(_start + i) % _v.Length]);
		}
		return list;
	}
}
