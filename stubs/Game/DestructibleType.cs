// Stand-in for the game's DestructibleType enum (host): what kind of thing a hit lands on.
public enum DestructibleType { None, Default, Tree, Character }
