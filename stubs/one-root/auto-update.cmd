@rem Stand-in for the product's auto-update.cmd, the script the scheduled tasks run.
