# Stand-in for the ControlNet extension's version file of a Stable Diffusion web UI install:
# the AI components read the version from the version_flag line.
version_flag = 'v1.1.455'
