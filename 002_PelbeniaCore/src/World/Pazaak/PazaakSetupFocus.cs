/*
 * Tracks one focus value for the deck builder: -1 for nothing, card kinds from 0, and deck slots
 * encoded from SlotBase. Every move goes through Set, which rejects out-of-range or unchanged
 * values, remembers the last kind and last slot, and raises Changed. Kinds are navigated either
 * through columns given to UseColumns or, without them, through fixed runs of Values kinds per
 * sign. From no focus, any move or switch only lands on the first kind.
 */
using System;
using System.Collections.Generic;

namespace Pelbenia.Core.World.Pazaak;

/// <summary>
/// The deck builder's one focus: none, a card kind or a deck slot. Switching returns to the
/// last kind or the last slot; moving across signs or columns keeps the place in the row.
/// </summary>
public sealed class PazaakSetupFocus {
    public const int None = -1;
    public const int SlotBase = 100;
    private const int Slots = 10, Values = 6;
    private readonly int _kinds, _signs;
    private int _lastGrid, _lastSlot = SlotBase;
    private int[][] _columns;

    public PazaakSetupFocus(bool wagerPanel, int kinds = 18) {
        _kinds = kinds;
        // Ceiling division: 18 kinds give 3 signs, and 16 kinds also give 3, the last holding only
        // 4.
        _signs = (kinds + Values - 1) / Values;
        Focus = wagerPanel ? None : 0;
    }

    public int Focus { get; private set; }
    public int? Kind => Focus < 0 || Focus >= _kinds ? null : Focus;
    public int? Slot => Focus < SlotBase || Focus >= SlotBase + Slots ? null : Focus - SlotBase;

    public event Action Changed;

    /// <summary>
    /// Accepts None, a kind below _kinds or a slot index 0 to 9 above SlotBase; an unchanged focus
    /// returns false without raising Changed.
    /// </summary>
    public bool Set(int focus) {
        if (focus != None &&
            (focus < 0 || focus >= _kinds) &&
            (focus < SlotBase || focus >= SlotBase + Slots)) {
            return false;
        }
        if (focus == Focus) {
            return false;
        }
        Focus = focus;
        if (Kind is { } k) {
            _lastGrid = k;
        } else if (Slot != null) {
            _lastSlot = focus;
        }
        Changed?.Invoke();
        return true;
    }

    public void UseColumns(IReadOnlyList<int[]> columns) {
        var kept = new List<int[]>();
        foreach (int[] column in columns) {
            if (column.Length > 0) {
                kept.Add(column);
            }
        }
        // Empty columns are dropped; null means navigation falls back to fixed runs of Values.
        _columns = kept.Count > 0 ? kept.ToArray() : null;
        _lastGrid = FirstKind;
        // Focus on a kind stays put if that kind is still in some column.
        if (Kind is { } k && Locate(k) == null) {
            Set(FirstKind);
        }
    }

    private int FirstKind => _columns == null ? 0 : _columns[0][0];

    private (int col, int row)? Locate(int kind) {
        if (_columns == null) {
            return null;
        }
        for (int col = 0; col < _columns.Length; col++) {
            int row = Array.IndexOf(_columns[col], kind);
            if (row >= 0) {
                return (col, row);
            }
        }
        return null;
    }

    /// <summary>
    /// Consumes the first input while nothing is focused, so that input does not also move.
    /// </summary>
    private bool Start() {
        if (Focus != None) {
            return false;
        }
        Set(FirstKind);
        return true;
    }

    public void MoveValue(int step) {
        if (Start() || Kind is not { } k) {
            return;
        }
        if (_columns != null) {
            if (Locate(k) is (int col, int row)) {
                int[] own = _columns[col];
                // Double modulo wraps negative steps: row 0 with step -1 in a column of 4 gives
                // row 3.
                Set(own[((row + step) % own.Length + own.Length) % own.Length]);
            }
            return;
        }
        int sign = k / Values * Values;
        int length = Math.Min(Values, _kinds - sign);
        // With 18 kinds, kind 7 and step -2: sign 6, length 6, ((1 - 2) % 6 + 6) % 6 = 5, so kind
        // 11.
        int moved = ((k - sign + step) % length + length) % length;
        Set(sign + moved);
    }

    public void MoveSign(int step) {
        if (Start() || Kind is not { } k) {
            return;
        }
        if (_columns != null) {
            if (Locate(k) is (int col, int row)) {
                int[] own = _columns[((col + step) % _columns.Length + _columns.Length) % _columns.Length];
                // Keeps the row, clamped to the last row of a shorter column.
                Set(own[Math.Min(row, own.Length - 1)]);
            }
            return;
        }
        int sign = ((k / Values + step) % _signs + _signs) % _signs;
        // With 16 kinds, kind 5 and step 1: sign 1 gives 11, so 11 stays; with step 2, sign 2
        // gives 17, clamped to 15.
        Set(Math.Min(sign * Values + k % Values, _kinds - 1));
    }

    public void MoveSlot(int step) {
        if (Start() || Slot is not { } slot) {
            return;
        }
        Set(SlotBase + ((slot + step) % Slots + Slots) % Slots);
    }

    public void Switch() {
        if (Start()) {
            return;
        }
        // From a slot this returns to the last kind; from a kind it returns to the last slot,
        // initially slot 0.
        Set(Slot != null ? _lastGrid : _lastSlot);
    }
}
