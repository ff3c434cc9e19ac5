// UserJsprePlaceholder
