// inventory
