public enum MapSize {
    Small,
    Medium,
    Large,
}
