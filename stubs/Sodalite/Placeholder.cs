// Stand-in: placeholder
