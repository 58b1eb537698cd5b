namespace Garvora.Pos.Catalog {
    /// <summary>Form factors realistically driving the POS:
    /// - <c>Phone</c> — narrow touch screen, one-handed, list-first.
    /// - <c>Touch</c> — tablet 7"-13" in landscape/portrait, tiles-first.
    /// - <c>Desktop</c> — wide monitor, mouse/keyboard, drill-down sidebar.</summary>
    public enum PosFormFactor {
        /// <summary>Stretched phone — list-first, no sidebar.</summary>
        Phone = 0,
        /// <summary>Tablet — tiles-first, big fonts.</summary>
        Touch = 1,
        /// <summary>Desktop browser / native Windows — keyboard/mouse, drill-down.</summary>
        Desktop = 2,
    }

    /// <summary>Pure naming of the catalog layout decision.</summary>
    public enum PosLayout { List = 0, Tiles = 1 }

    /// <summary>Pure naming of the category-nav strategy under the current layout.
    /// Pure data, no logic — each POS owns its own rendering of any mode.
    ///
    /// - <c>Flat</c> — single chip row of ROOT categories. Simplest. Default.
    /// - <c>Strip</c> — chip row of ROOT categories; tapping a chip pushes its
    ///   CHILDREN into a second horizontal strip below (subcategory drill-in).
    /// - <c>Drilldown</c> — desktop split: root sidebar on the left,
    ///   the active root's children list on the right, last child drops to
    ///   items.</summary>
    public enum PosCategoryNavMode {
        /// <summary>Single chip row of root categories.</summary>
        Flat = 0,
        /// <summary>Row of roots + cascading row of their children.</summary>
        Strip = 1,
        /// <summary>Two-pane split (desktop).</summary>
        Drilldown = 2,
    }

    /// <summary>Tipping mode of the payment terminal. Pure-mode name; no behaviour.</summary>
    public enum TerminalTippingMode { Auto = 0, On = 1, Off = 2 }

    /// <summary>Service mode of an open ticket — at a table or at a counter (walk-up, no table).
    /// Absent ⇒ <see cref="Table"/>.</summary>
    public enum PosServiceMode { Table = 0, Counter = 1 }
}
